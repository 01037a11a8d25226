// Stand-in for the platform's NovelPathHelper: where the algorithm templates are, which ship with TomoRecon
// (src/AlgorithmTemplates) and are copied beside the built assemblies.
using System;
using System.IO;

namespace NovelPathHelper
{
    public static class AlgorithmHelper
    {
        public static string AlgorithmReconTemplatesPath { get; } = Path.Combine(AppContext.BaseDirectory, "AlgorithmTemplates");
    }
}
