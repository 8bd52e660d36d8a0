/*
 * Holds the application's settings as a protobuf-net contract, with migration steps tracked as
 * bits in one flags value; Default gives the starting values and Clone copies all four properties
 * into a new instance.
 */
namespace Selrolia.WindowsPhone.Model
{
    using ProtoBuf;

    [ProtoContract]
    public class ApplicationSettings
    {
        /// <summary>
        /// The numbers are protobuf field tags, so changing them would stop previously serialized
        /// settings from being read back into the same properties.
        /// </summary>
        [ProtoMember(1)]
        public BackgroundAgentMode BackgroundAgentMode { get; set; }

        [ProtoMember(2)]
        public TransferPreferences TransferPreferences { get; set; }

        [ProtoMember(3)]
        public string Store { get; set; }

        [ProtoMember(4)]
        public MigrationFlag MigrationFlags { get; set; }

        public bool HasMigrationFlag(MigrationFlag flag)
        {
            // True if any bit of flag is set, so a combined argument passes when just one of its
            // bits is present.
            return (this.MigrationFlags & flag) != 0;
        }

        public void SetMigrationFlag(MigrationFlag flag)
        {
            // Bitwise OR only adds bits; no member here clears a flag.
            this.MigrationFlags |= flag;
        }

        public static ApplicationSettings Default
        {
            get
            {
                // Store is left null and MigrationFlags at zero, meaning no migration is marked
                // done.
                return new ApplicationSettings
                {
                    TransferPreferences = TransferPreferences.AllowBattery,
                    BackgroundAgentMode = BackgroundAgentMode.Enabled,
                };
            }
        }

        public ApplicationSettings Clone()
        {
            return new ApplicationSettings
            {
                TransferPreferences = this.TransferPreferences,
                BackgroundAgentMode = this.BackgroundAgentMode,
                Store = this.Store,
                MigrationFlags = this.MigrationFlags,
            };
        }
    }
}
