namespace WelreNex.MikroKasa.Services
{
    /// <summary>
    /// Jedna použitelná cílová akce uspořádaná podle priority doručovacího cíle.
    /// </summary>
    public sealed class DeliveryTargetAction
    {
        /// <summary>
        /// Action must not be null and throws if it is, while Target is a value type and is stored
        /// as given without a range check.
        /// </summary>
        public DeliveryTargetAction(Contracts.DeliveryTarget target, DeliveryChannelAction action)
        {
            Target = target;
            Action = action ?? throw new System.ArgumentNullException(nameof(action));
        }

        public Contracts.DeliveryTarget Target { get; }

        public DeliveryChannelAction Action { get; }
    }
}
