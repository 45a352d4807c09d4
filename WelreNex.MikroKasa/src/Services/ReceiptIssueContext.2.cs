using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{

  /// <summary>
  /// Data jedné operace vystavení účtenky, předávaná napříč díly vystavování.
  /// </summary>
  public sealed class ReceiptIssueContext
  {
    /// <summary>Hodnoty šablony účtenky.</summary>
    public Dictionary<string, string> TemplateValues { get; } =
      new Dictionary<string, string>(StringComparer.Ordinal);


    /// <summary>
    /// Options default to a new IssueOptions, so Options is never null.
    /// </summary>
    public ReceiptIssueContext(SubjectContext subject, Receipt receipt, IssueOptions options = null)
    {
      Subject = subject ?? throw new ArgumentNullException("subject");
      Receipt = receipt ?? throw new ArgumentNullException("receipt");
      Options = options ?? new IssueOptions();
    }

    public IssueOptions Options { get; }
    public SubjectContext Subject { get; }
    /// <summary>
    /// Read from the store on each access, so it always gives the store's current preferences.
    /// </summary>
    public Preferences Preferences => Subject.PreferencesStore.Current;
    public Receipt Receipt { get; }

    /// <summary>Text vystavené účtenky — čte ho zápis do seznamu tržeb.</summary>
    public string ReceiptText { get; internal set; }

    /// <summary>Výsledek archivace vystavené účtenky.</summary>
    public ArchiveResult ArchiveResult { get; internal set; }
  }
}
