/*
 * Contract for an asynchronous connection test taking preferences and a subject directory and
 * returning an EetConnectionTestResult.
 */
using WelreNex.MikroKasa.ViewModels;
using System.Drawing.Printing;
using System.Windows;
using System.Windows.Controls;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    public interface IEetConnectionTester
    {
        System.Threading.Tasks.Task<EetConnectionTestResult> TestAsync(Preferences preferences, string subjectDirectory);
    }
}
