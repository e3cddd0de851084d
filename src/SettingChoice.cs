namespace Reprise.Launcher
{
    // One raw value of a render setting, with its name and display label.
    internal sealed class SettingChoice
    {
        public int Value;
        public string Name;
        public string Label;
        public SettingChoice(int value, string name, string label) { Value = value; Name = name; Label = label; }
    }
}
