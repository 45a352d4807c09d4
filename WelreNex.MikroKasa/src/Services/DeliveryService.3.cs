/*
 * DeliveryChannel pairs a receipt sender with two preference-based delegates, one deciding whether
 * the channel is enabled and one building its sender configuration. Its virtual hooks return null,
 * do nothing or return an empty list in the base class, so a derived channel overrides only the
 * hooks it needs. DeliveryChannelAction is a named, validated command over a subject and a list of
 * delivery records, and a channel can expose such commands through GetActions.
 */
using System;
using System.Collections.Generic;
using System.Windows.Threading;
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using WelreNex.MikroKasa.Storage.Sqlite;

namespace WelreNex.MikroKasa.Services
{
	public class DeliveryChannel
	{
		private readonly Func<Preferences, bool> m_isEnabled;
		private readonly Func<Preferences, SenderConfiguration> m_createConfiguration;

		public DeliveryChannel(IReceiptSender sender, Func<Preferences, bool> isEnabled, Func<Preferences, SenderConfiguration> createConfiguration)
		{
			this.Sender = sender ?? throw new ArgumentNullException("sender");
			m_isEnabled = isEnabled ?? throw new ArgumentNullException("isEnabled");
			m_createConfiguration = createConfiguration ?? throw new ArgumentNullException("createConfiguration");
		}

		public IReceiptSender Sender { get; }

		/// <summary>
		/// Read through Sender on every access rather than stored in the channel.
		/// </summary>
		public DeliveryTarget Target { get { return this.Sender.Target; } }

		public bool IsEnabled(Preferences preferences)
		{
			return m_isEnabled(preferences ?? throw new ArgumentNullException("preferences"));
		}

		public SenderConfiguration CreateConfiguration(Preferences preferences)
		{
			return m_createConfiguration(preferences ?? throw new ArgumentNullException("preferences"));
		}

		/// <summary>
		/// Takes the subject's current preferences and then goes through the configuration
		/// delegate. A null subject throws before its store is touched.
		/// </summary>
		public virtual SenderConfiguration CreateConfiguration(SubjectContext subject)
		{
			return this.CreateConfiguration((subject ?? throw new ArgumentNullException("subject")).PreferencesStore.Current);
		}

		/// <summary>
		/// The base returns null; an override can build data from the issue context.
		/// </summary>
		public virtual DeliveryData CreateDeliveryData(ReceiptIssueContext context)
		{
			return null;
		}

		public virtual void PrepareForUserSend(SubjectContext subject, IList<DeliveryRecord> records)
		{
		}

		public virtual TimeSpan? GetOverdueAge(Preferences preferences)
		{
			return null;
		}

		public virtual string Describe(DeliveryRecord record)
		{
			return null;
		}

		/// <summary>
		/// Returns a fresh empty array, never null, so callers can enumerate it without a check.
		/// </summary>
		public virtual IReadOnlyList<DeliveryChannelAction> GetActions()
		{
			return new DeliveryChannelAction[0];
		}
	}

	public sealed class DeliveryChannelAction
	{
		public DeliveryChannelAction(string caption, Action<SubjectContext, IList<DeliveryRecord>> execute, string toolTip = null)
		{
			// Whitespace-only captions are rejected, as are null and empty ones.
			if (string.IsNullOrWhiteSpace(caption))
				throw new ArgumentException("Název akce nesmí být prázdný.", "caption");

			this.Caption = caption;
			this.Execute = execute ?? throw new ArgumentNullException("execute");
			this.ToolTip = toolTip;
		}

		public string Caption { get; }

		public string ToolTip { get; }

		public Action<SubjectContext, IList<DeliveryRecord>> Execute { get; }
	}

}
