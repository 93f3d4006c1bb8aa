/// <summary>
/// Two camera settings, DEFAULT and EMOTE, chosen by value.
/// </summary>
internal enum SettCameraParams
{
    DEFAULT,
    EMOTE
}
