namespace utilities
{
    /// <summary>
    /// A named value with the value it is compared against (LastStatus keeps the last posted one there).
    /// </summary>
    public class KeyPair
    {
        public KeyPair(string key, string value, string defaultValue = null)
        {
            Key = key;
            Value = value;
            DefaultValue = defaultValue;
        }

        public string Key { get; set; }
        public string Value { get; set; }
        public string DefaultValue { get; set; }

        public override string ToString()
        {
            return Key + "=" + Value + " (" + DefaultValue + ")";
        }
    }
}
