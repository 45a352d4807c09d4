/*
 * Carries the data for issuing one receipt: the subject, the receipt and options, which default to
 * a new IssueOptions. ReceiptText and ArchiveResult can be set only within the assembly.
 * Preferences reads the subject's current preferences on every access. TemplateValues uses
 * ordinal, case-sensitive keys.
 */
using System;
using System.Collections.Generic;
using WelreNex.MikroKasa.Model;

namespace WelreNex.MikroKasa.Services
{
   public sealed class ReceiptIssueContext
   {
      public ReceiptIssueContext(SubjectContext subject, Receipt receipt, IssueOptions options = null)
      {
         Subject = subject ?? throw new ArgumentNullException(nameof(subject));
         Receipt = receipt ?? throw new ArgumentNullException(nameof(receipt));
         Options = options ?? new IssueOptions();
      }

      public IssueOptions Options
      {
         get;
      }

      public SubjectContext Subject
      {
         get;
      }

      public Preferences Preferences => Subject.PreferencesStore.Current;

      public Receipt Receipt
      {
         get;
      }

      public string ReceiptText
      {
         get;
         internal set;
      }

      public ArchiveResult ArchiveResult
      {
         get;
         internal set;
      }

      public Dictionary<string, string> TemplateValues { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
   }
}
