/*
 * Empty base class; each delivery target defines its own settings subclass.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public abstract class SenderConfiguration
    {
        protected SenderConfiguration() { }
    }
}
