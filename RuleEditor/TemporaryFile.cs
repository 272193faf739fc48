using System;
using System.IO;

namespace RuleEditor
{
    /// <summary>
    /// A fresh temporary file that is deleted when this object is disposed or finalized.
    /// </summary>
    public class TemporaryFile : IDisposable
    {
        private bool _disposed;

        public TemporaryFile()
        {
            FilePath = Path.GetTempFileName();
        }

        ~TemporaryFile()
        {
            Delete();
        }

        public string FilePath { get; private set; }

        /// <summary>
        /// When set, a delete that fails (such as for a file still in use) is ignored.
        /// </summary>
        public bool IgnoreDeleteExceptions { get; set; }

        public void Dispose()
        {
            Delete();
            GC.SuppressFinalize(this);
        }

        private void Delete()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;

            try
            {
                File.Delete(FilePath);
            }
            catch (Exception)
            {
                if (!IgnoreDeleteExceptions)
                {
                    throw;
                }
            }
        }
    }
}
