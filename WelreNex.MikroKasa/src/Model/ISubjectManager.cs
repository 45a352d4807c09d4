/*
 * Contract for managing subjects: the subject list, the active subject and its context, creation,
 * duplication, renaming and deletion, with events for active-subject and list changes. The file
 * also declares enums for default VAT rate, QR code display, archive outcomes and atomic XML read
 * outcomes.
 */
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Model
{
    public interface ISubjectManager
    {
        IReadOnlyList<SubjectInfo> Subjects { get; }
        string ActiveSubjectId { get; }
        SubjectContext ActiveContext { get; }
        void Activate(string id);
        /// <summary>
        /// preferredSubjectId is optional and defaults to null.
        /// </summary>
        void ActivateStartupSubject(string preferredSubjectId = null);
        event EventHandler<ActiveSubjectChangedEventArgs> ActiveSubjectChanged;
        SubjectContext GetContext(string id);
        SubjectInfo FindNameConflict(string name, string exceptId = null);
        SubjectInfo Create(string name);
        SubjectInfo Duplicate(string id, string name);
        ArchiveRename GetArchiveRename(string id, string newName);
        /// <summary>
        /// moveArchive defaults to false; GetArchiveRename takes the same id and new name.
        /// </summary>
        void Rename(string id, string name, bool moveArchive = false);
        /// <summary>
        /// Returns the path of the sales-list backup copy, or null when the subject had no sales list.
        /// </summary>
        string Delete(string id);
        event EventHandler SubjectsChanged;
    }

    public enum DefaultVatRateOption
    {
        Basic,
        Reduced,
        Zero
    }

    public enum QrCodeDisplay
    {
        PaymentDialog,
        Window
    }

    public enum ArchiveStatus
    {
        Saved,
        SkippedByUser,
        Failed,
        AlreadyExists
    }

    /// <summary>
    /// Four read outcomes, with a restore from backup reported apart from a plain load.
    /// </summary>
    public enum AtomicXmlReadStatus
    {
        NotFound,
        Loaded,
        RestoredFromBackup,
        Failed
    }
}
