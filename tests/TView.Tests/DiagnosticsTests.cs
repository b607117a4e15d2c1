using System;
using System.IO;
using Xunit;

namespace TView.Tests
{
    public class DiagnosticsTests
    {
        [Fact]
        public void LoggedLineReachesTheDiagnosticsFile()
        {
            string file = Path.GetTempFileName();
            try
            {
                string marker = "diagnostics marker " + Guid.NewGuid().ToString();
                Debug.log(marker);
                TViewDiagnosticsWindow.AppendAllText(file);
                string text = File.ReadAllText(file);
                Assert.Contains(marker, text);
                Assert.Contains(nameof(LoggedLineReachesTheDiagnosticsFile) + ": " + marker, text);
            }
            finally
            {
                File.Delete(file);
            }
        }
    }
}
