namespace QuavaNia
{
    /// <summary>
    /// How strictly ToolBox.ValidateEMailAddress checks an address; Off accepts every value.
    /// </summary>
    public enum EmailValidationLevel
    {
        Off = 0,
        Strict = 1,
    }
}
