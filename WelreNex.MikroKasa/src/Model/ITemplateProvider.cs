/*
 * Contract for loading a named template's text and reporting its location.
 */
namespace WelreNex.MikroKasa.Model
{
    public interface ITemplateProvider
    {
        string Load(string templateName);
        string GetLocation(string templateName);
    }
}
