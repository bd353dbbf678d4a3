/*
 * Process-wide flag the company-selection page sets once it shows its company picker.
 */
namespace TordaRix
{
    public class ApplicationContext
    {
        public static bool CompanyDefined { get; set; }
    }
}
