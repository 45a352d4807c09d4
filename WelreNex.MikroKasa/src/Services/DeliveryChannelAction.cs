/*
 * Immutable description of a user-facing action: a caption, an optional tooltip and a delegate
 * that runs with a SubjectContext and a list of DeliveryRecord items.
 */
using WelreNex.MikroKasa.Contracts;
using WelreNex.MikroKasa.Model;
using System;
using System.Collections.Generic;

namespace WelreNex.MikroKasa.Services
{
    public sealed class DeliveryChannelAction
    {
        public DeliveryChannelAction(string caption, Action<SubjectContext, IList<DeliveryRecord>> execute, string toolTip = null)
        {
            // A blank or whitespace-only caption throws ArgumentException and a null delegate
            // throws ArgumentNullException, so both are always set; toolTip may stay null.
            if (string.IsNullOrWhiteSpace(caption)) throw new ArgumentException("Název akce nesmí být prázdný.", nameof(caption));
            Caption = caption;
            Execute = execute ?? throw new ArgumentNullException(nameof(execute));
            ToolTip = toolTip;
        }

        public string Caption { get; }
        public string ToolTip { get; }
        public Action<SubjectContext, IList<DeliveryRecord>> Execute { get; }
    }
}
