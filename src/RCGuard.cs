/*
 * Binds the native library's initPH/releasePH pair to this object's lifetime: the constructor
 * initialises it and, on failure, reads the native error text, releases and throws, while the
 * finalizer releases when the object is collected.
 */
using AlgorithmWrapperCS;
using System;
using System.Text;

namespace TomoRecon
{
    class RCGuard
    {
        public RCGuard()
        {
            if (!AlgorithmWrapper.initPH())
            {
                Byte[] msg = new Byte[AlgorithmWrapper.FIXED_PATH_SIZE2];

                int outSize = msg.Length;
                AlgorithmWrapper.getLastError(msg, ref outSize);
                string encodedString = Encoding.ASCII.GetString(msg);

                AlgorithmWrapper.releasePH();   // must be called after getLastError

                throw new Exception("Failed to init TomoRecom algorithms, " + encodedString);
            }
        }
        ~RCGuard()
        {
            AlgorithmWrapper.releasePH();
        }
    }
}
