// Example host: does the recon service's part around the TomoRecon engine, and no more.
// Usage, from this folder (the engine reads ../Config/NovelMedicalPlatformConfig.xml):
//   dotnet run -- REQUEST.json [INPUT_FILE ...]
using System;
using System.IO;
using AlgorithmWrapperCS;
using Google.Protobuf;
using NovelMedicalPlatformConfigNS;
using TomoRecon;

namespace ReconHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ReconHost REQUEST.json [INPUT_FILE ...]");
                return 2;
            }
            TomoReconParam_Proto_Ex request = JsonParser.Default.Parse<TomoReconParam_Proto_Ex>(File.ReadAllText(args[0]));

            ITomoRecon engine = TomoReconFactory.getTomoReconInstance();
            engine.registMessageCallback(s => Console.WriteLine("[{0}] {1} {2}: {3}", s.ReconID, s.AlgorithmName, s.StatusType, s.StatusPayload));

            // the request's file names are relative to the client's storage folder
            ReconEngineInfo info = engine.GetReconEngineInfo(request.ClientID);
            string strLocalpath = NovelMedicalPlatformConfig.Instance().GetConfigValue(@"SystemConfig\ShareDirection\Localpath");
            string strDir = Path.Combine(strLocalpath, info.Dir4Storage);
            for (int i = 1; i < args.Length; i++)
            {
                File.Copy(args[i], Path.Combine(strDir, Path.GetFileName(args[i])), true);
            }

            ReconResult_Proto result = null;
            int nRet = engine.doRecon(request, ref result);

            Console.WriteLine("doRecon returned " + nRet);
            Console.WriteLine(JsonFormatter.Default.Format(result));
            if (!string.IsNullOrEmpty(result.ReconedDataPath))
            {
                Console.WriteLine("result: " + Path.GetFullPath(Path.Combine(strDir, result.ReconedDataPath)));
            }
            return nRet == 0 ? 0 : 1;
        }
    }
}
