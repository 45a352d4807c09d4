/*
 * Asynchronous connection test driven by an API key alone.
 */
using System.Threading.Tasks;

namespace WelreNex.MikroKasa.Services
{
    public interface IPrireTraConnectionTester
    {
        Task<PrireTraConnectionTestResult> TestAsync(string apiKey);
    }
}
