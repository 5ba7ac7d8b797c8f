/*
 * Maps the app's current language setting to the web addresses for the shop, technical support,
 * installation support, customer center and about-us pages, and also holds animation name
 * constants. Each Get...Url method reads AppSettingsService.LanguageTitle on every call and caches
 * nothing, so a language change takes effect on the next call. A value of "DE" selects the German
 * address. "EN" and any other value, including null, select the English one, because a C# string
 * switch on null falls through to default.
 */
using ZalteVo.Services;

using Xamarin.Forms;

namespace CallaVik.Const
{
    public static class Urls
    {
        public const string ShopEN = "https://speedvendor.example/en/shop";
        public const string TechnicalSupportEN = "https://speedvendor.example/en/support/technical-support/";
        public const string InstallationSupportEN = "https://speedvendor.example/en/support/installation-support/";
        public const string CustomerCenterEN = "https://speedvendor.example/en/support/customer-center/";
        public const string AboutUsEN = "https://speedvendor.example/en/about-us";

        public const string ShopDE = "https://speedvendor.example/de/shop";
        public const string TechnicalSupportDE = "https://speedvendor.example/de/support/technical-support/";
        public const string InstallationSupportDE = "https://speedvendor.example/de/support/installation-support/";
        public const string CustomerCenterDE = "https://speedvendor.example/de/support/customer-center/";
        public const string AboutUsDE = "https://speedvendor.example/de/about-us";

        public static string GetShopUrl()
        {
            // Matching is exact and case-sensitive. For example, a LanguageTitle of "de" matches
            // neither case, falls to default and returns ShopEN. The four methods below follow the
            // same rule.
            switch (AppSettingsService.LanguageTitle)
            {
                case "DE":
                    return ShopDE;
                case "EN":
                    return ShopEN;
                // Any value that is not "DE" or "EN" ends up here, so English is the fallback for
                // unknown languages.
                default:
                    return ShopEN;
            }
        }

        public static string GetTechnicalSupportUrl()
        {
            switch (AppSettingsService.LanguageTitle)
            {
                case "DE":
                    return TechnicalSupportDE;
                case "EN":
                    return TechnicalSupportEN;
                default:
                    return TechnicalSupportEN;
            }
        }

        public static string GetInstallationSupportUrl()
        {
            switch (AppSettingsService.LanguageTitle)
            {
                case "DE":
                    return InstallationSupportDE;
                case "EN":
                    return InstallationSupportEN;
                default:
                    return InstallationSupportEN;
            }
        }

        public static string GetCustomerCenterUrl()
        {
            switch (AppSettingsService.LanguageTitle)
            {
                case "DE":
                    return CustomerCenterDE;
                case "EN":
                    return CustomerCenterEN;
                default:
                    return CustomerCenterEN;
            }
        }

        public static string GetAboutUsUrl()
        {
            switch (AppSettingsService.LanguageTitle)
            {
                case "DE":
                    return AboutUsDE;
                case "EN":
                    return AboutUsEN;
                default:
                    return AboutUsEN;
            }
        }
    }

    /// <summary>
    /// Each constant's value is the same text as its own name, so the names can be passed wherever
    /// a string animation name is compared.
    /// </summary>
    public static class ElementAnimationNamen
    {
        public const string ClickConnectBT = "ClickConnectBT";
        public const string AnimateBTConnected = "AnimateBTConnected";
        public const string AnimateMenueClicked = "AnimateMenueClicked";
    }
}
