using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Kanál doručení účtenek.
    /// </summary>
    public class DeliveryChannel
    {
        private readonly System.Func<Preferences, bool> m_isEnabled;
        private readonly System.Func<Preferences, SenderConfiguration> m_createConfiguration;

        /// <summary>
        /// All three arguments are required. The two delegates decide per call from the preferences
        /// passed in.
        /// </summary>
        public DeliveryChannel(
            IReceiptSender sender,
            System.Func<Preferences, bool> isEnabled,
            System.Func<Preferences, SenderConfiguration> createConfiguration)
        {
            Sender = sender ?? throw new System.ArgumentNullException(nameof(sender));
            m_isEnabled = isEnabled ?? throw new System.ArgumentNullException(nameof(isEnabled));
            m_createConfiguration = createConfiguration ?? throw new System.ArgumentNullException(nameof(createConfiguration));
        }

        /// <summary>Odesílatel kanálu.</summary>
        public IReceiptSender Sender { get; }

        /// <summary>Cílový kanál (klíč doručení v databázi).</summary>
        public DeliveryTarget Target
        {
            // The database key of deliveries is whatever target the sender reports.
            get { return Sender.Target; }
        }

        /// <summary>Je kanál v konfiguraci zapnutý?</summary>
        public bool IsEnabled(Preferences preferences)
        {
            // Null preferences throw before the delegate is called.
            return m_isEnabled(preferences ?? throw new System.ArgumentNullException(nameof(preferences)));
        }

        /// <summary>Konfigurace pro odeslání ze zadaných nastavení.</summary>
        public SenderConfiguration CreateConfiguration(Preferences preferences)
        {
            return m_createConfiguration(preferences ?? throw new System.ArgumentNullException(nameof(preferences)));
        }

        /// <summary>Konfigurace pro odeslání z aktuálních nastavení subjektu.</summary>
        public virtual SenderConfiguration CreateConfiguration(SubjectContext subject)
        {
            // Reads the subject's current preferences at the moment of the call. Subclasses may
            // override this to build the configuration differently.
            return CreateConfiguration((subject ?? throw new System.ArgumentNullException(nameof(subject))).PreferencesStore.Current);
        }

        /// <summary>Data doručení vystavené účtenky – výchozí kanál žádná nevytváří.</summary>
        public virtual DeliveryData CreateDeliveryData(ReceiptIssueContext context)
        {
            // Returning null means the channel creates no delivery data for the receipt.
            return null;
        }

        /// <summary>Připraví zadané neodeslané záznamy kanálu k odeslání uživatelem.</summary>
        public virtual void PrepareForUserSend(SubjectContext subject, System.Collections.Generic.IList<DeliveryRecord> records)
        {
        }

        /// <summary>Stáří, od kterého je neodeslaný záznam považován za starý (null = nikdy).</summary>
        public virtual System.TimeSpan? GetOverdueAge(Preferences preferences)
        {
            // Returning null means records of this channel are never counted as overdue.
            return null;
        }

        /// <summary>Popis dat záznamu pro zobrazení (null = bez popisu).</summary>
        public virtual string Describe(DeliveryRecord record)
        {
            return null;
        }

        /// <summary>Akce, které kanál nabízí pro neodeslané záznamy.</summary>
        public virtual System.Collections.Generic.IReadOnlyList<DeliveryChannelAction> GetActions()
        {
            // By default a channel offers no actions.
            return new DeliveryChannelAction[0];
        }
    }
}
