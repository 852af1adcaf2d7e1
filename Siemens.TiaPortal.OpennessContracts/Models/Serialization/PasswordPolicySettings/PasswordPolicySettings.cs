/*
 * Plain settings classes for a password policy. PasswordPolicyDefinition groups three sections:
 * runtime and engineering, S7-1200/1500 PLCs, and legacy PLCs. These classes carry no DataContract
 * attributes, unlike the neighbouring serialization models.
 */
namespace Siemens.TiaPortal.OpennessContracts.Models.Serialization.PasswordPolicySettings
{
    public class PasswordPolicyDefinition
    {
        /// <summary>
        /// Creates every section, so a new definition can be set member by member without null
        /// checks.
        /// </summary>
        public PasswordPolicyDefinition()
        {
            SettingsRuntimeAndEngineering = new PasswordSettingsRuntimeAndEngineering();
            SettingsS71200And1500Plcs     = new PasswordSettingsS71200And1500Plcs();
            SettingsLegacyPlcs            = new PasswordSettingsLegacyPlcs();
        }

        public PasswordSettingsLegacyPlcs SettingsLegacyPlcs { get; set; }

        public PasswordSettingsRuntimeAndEngineering SettingsRuntimeAndEngineering { get; set; }

        public PasswordSettingsS71200And1500Plcs SettingsS71200And1500Plcs { get; set; }
    }

    public class PasswordSettingsLegacyPlcs
    {
        public bool PasswordPolicyEnabled { get; set; }
        public bool IncludesLowerCaseAndUpperCaseCharacters { get; set; }
        /// <summary>
        /// Length minimums are shorts, so they range from -32768 to 32767; nothing here checks that
        /// they are non-negative or consistent with each other.
        /// </summary>
        public short MinimumLength { get; set; }
        public short MinimumNumericCharacterLength { get; set; }
        public short MinimumSpecialCharacterLength { get; set; }
    }

    public class PasswordSettingsRuntimeAndEngineering
    {
        public bool EnablePasswordAging { get; set; }
        public bool IncludesLowerCaseAndUpperCaseCharacters { get; set; }
        public short MinimumLength { get; set; }
        public short MinimumNumericCharacterLength { get; set; }
        public short MinimumSpecialCharacterLength { get; set; }
        public short MinimumUserPasswordsBlockedForReuse { get; set; }
        /// <summary>
        /// PasswordValidity and its prewarning time are plain shorts, and no unit is fixed by this
        /// class.
        /// </summary>
        public short PasswordValidity { get; set; }
        public short PasswordValidityPrewarningTime { get; set; }
    }

    public class PasswordSettingsS71200And1500Plcs
    {
        /// <summary>
        /// For S7-1200/1500 PLCs the section holds only this on/off switch.
        /// </summary>
        public bool PasswordPolicyEnabled { get; set; }
    }
}
