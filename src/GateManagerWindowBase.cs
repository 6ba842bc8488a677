using System.Windows;
using System.Windows.Markup;

namespace GateManagerManaged
{
    /// <summary>
    /// Base of the Gate Manager windows: they are shown in the locale of the gate manager's config.
    /// </summary>
    public class GateManagerWindowBase : Window
    {
        /// <summary>
        /// GateManagerWindowBase
        /// </summary>
        public GateManagerWindowBase(GateManagerConfig gateManagerConfig)
        {
            Language = XmlLanguage.GetLanguage(gateManagerConfig.Locale.IetfLanguageTag);
        }
    }
}
