using System.Globalization;
using System.Threading;

namespace ABB.Robotics.Paint
{
    public static class LanguageSupport
    {
        /// <summary>
        /// Makes the language (a culture name such as "en" or "de") the UI culture of this thread
        /// and of threads started later. An unknown name throws CultureNotFoundException.
        /// </summary>
        public static void Init(string language)
        {
            CultureInfo culture = new CultureInfo(language);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
        }
    }
}
