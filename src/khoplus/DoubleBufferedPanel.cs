using System.Windows.Forms;

namespace KhoChrome
{
    /// <summary>Panel vẽ đệm kép (không nháy) cho thẻ và chip.</summary>
    public class DoubleBufferedPanel : Panel
    {
        public DoubleBufferedPanel()
        {
            DoubleBuffered = true;
            ResizeRedraw = true;
        }
    }
}
