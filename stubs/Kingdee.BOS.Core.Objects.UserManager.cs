// Stand-in for the host platform's user settings (Kingdee.BOS.Core.Objects.UserManager). Not the host's code.
namespace Kingdee.BOS.Core.Objects.UserManager
{
    public class GlobalWatermarkConfig
    {
        public string WatermarkText { get; set; }
        public double Opacity { get; set; }
    }
}
