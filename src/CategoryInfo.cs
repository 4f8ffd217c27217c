namespace Uploader
{
    /// <summary>
    /// An entry of the language list: Name is shown, Value is the language code.
    /// </summary>
    public class CategoryInfo
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
