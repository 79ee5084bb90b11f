namespace W7CallerID.modules
{
    /// <summary>
    /// A connected modem as the server keeps it: its port, its name, its index among the
    /// connected modems and the init string that prefixes its AT commands.
    /// </summary>
    public class ModemEntry
    {
        private int id;
        private string initString;

        public string Port { get; set; }

        public string Name { get; set; }

        public void SetId(int value)
        {
            id = value;
        }

        public int Id()
        {
            return id;
        }

        public void SetInitString(string value)
        {
            initString = value;
        }

        public string InitString()
        {
            return initString;
        }
    }
}
