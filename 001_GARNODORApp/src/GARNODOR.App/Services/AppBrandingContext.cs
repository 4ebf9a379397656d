/*
 * Holds the company logo path for the whole app; every assignment raises LogoChanged, even when
 * unchanged, and null is stored as empty.
 */
namespace GARNODOR.App.Services;



public static class AppBrandingContext

{

    private static string companyLogoPath = "";



    public static event Action LogoChanged;



    public static string CompanyLogoPath
    {
        get => companyLogoPath;

        set
        {
            companyLogoPath = value ?? "";
            LogoChanged?.Invoke();
        }
    }

}
