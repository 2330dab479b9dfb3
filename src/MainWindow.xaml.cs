using System.Windows.Media;

namespace EImzaClient
{
    /// <summary>
    /// Defaults keep bound text and dot colour from being null.
    /// </summary>
    public class LogEntry
    {
        public string Time    { get; set; } = "";
        public string Message { get; set; } = "";
        public Brush DotColor { get; set; } = Brushes.Gray;
    }
}
