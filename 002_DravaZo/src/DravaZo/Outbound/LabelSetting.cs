/// <summary>
/// Pairs a label string with an enabled flag, off by default.
/// </summary>
internal class LabelSetting
{
    public string Label;
    public bool IsEnabled = false;
}
