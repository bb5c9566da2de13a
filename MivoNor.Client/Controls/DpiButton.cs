namespace MivoNor.Client.Controls;

/// <summary>
/// A flat button that shows its border, mouse-over and pressed colours.
/// </summary>
public sealed class DpiButton : Button
{
    public DpiButton() { FlatStyle = FlatStyle.Flat; UseVisualStyleBackColor = false; }
    public Color BorderColor { get => FlatAppearance.BorderColor; set => FlatAppearance.BorderColor = value; }
    public Color HoverBackColor { get => FlatAppearance.MouseOverBackColor; set => FlatAppearance.MouseOverBackColor = value; }
    public Color DownBackColor { get => FlatAppearance.MouseDownBackColor; set => FlatAppearance.MouseDownBackColor = value; }
}
