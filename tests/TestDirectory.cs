using System;
using System.IO;

namespace Enigma.RulesEngine.Tests
{
    /// <summary>
    /// Gives each test a fresh folder of its own, deleted afterwards.
    /// </summary>
    public abstract class TestDirectory : IDisposable
    {
        protected readonly string BaseDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        protected TestDirectory()
        {
            Directory.CreateDirectory(BaseDirectory);
        }

        public void Dispose()
        {
            Directory.Delete(BaseDirectory, true);
        }
    }
}
