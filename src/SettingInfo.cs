namespace Reprise.Launcher
{
    // One render setting: its key, its label, the section it sits under, its widget,
    // its range, and the raw values it can take.
    internal sealed class SettingInfo
    {
        public string Key;
        public string Label;
        public string Group;
        public SettingKind Kind;
        /// <summary>
        /// Min and Max are decimals, and Decimals sets how many fractional digits the setting
        /// shows.
        /// </summary>
        public decimal Min, Max;
        public int Decimals;
        public SettingChoice[] Choices;
    }
}
