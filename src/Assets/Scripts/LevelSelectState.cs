/// <summary>
/// The level list's three modes: Normal, Mail and Delete.
/// </summary>
public enum LevelSelectState
{
    Normal, Mail, Delete
}
