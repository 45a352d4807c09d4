/*
 * Pairs a DeliveryTarget with the DeliveryChannelAction to run for it, both fixed at construction.
 */
using WelreNex.MikroKasa.Contracts;
using System;

namespace WelreNex.MikroKasa.Services
{
    public sealed class DeliveryTargetAction
    {
        public DeliveryTargetAction(DeliveryTarget target, DeliveryChannelAction action)
        {
            Target = target;
            // Only the action is null-checked; the target is stored as passed.
            Action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public DeliveryTarget Target { get; }
        public DeliveryChannelAction Action { get; }
    }
}
