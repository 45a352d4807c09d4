/*
 * Selects the Eet environment a delivery goes to; stored on EetDeliveryData.
 */
namespace WelreNex.MikroKasa.Contracts
{
    public enum EetEnvironment
    {
        Production,
        Playground
    }
}
