using System.IO;
using Xunit;

namespace RarityHUD.Tests
{
    /// <summary>The one plug-in a test process may load, shared by the in-process tests, which
    /// this collection runs one at a time.</summary>
    [CollectionDefinition("in-process", DisableParallelization = true)]
    public class InProcess
    {
        private static Host.Game game;

        public static Host.Game Game
        {
            get
            {
                if (game != null) return game;
                Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory("rarityhud").FullName);
                return game = new Host.Game();
            }
        }
    }
}
