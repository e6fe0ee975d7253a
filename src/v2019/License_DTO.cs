namespace RalbeTia.v2019
{
    using System.Collections.Generic;

    /// <summary>
    /// One 2019 licence: its first code and the codes that replaced it, in order.
    /// </summary>
    public class License_DTO
    {
        public List<string> Codes { get; } = new List<string>();

        public License_DTO(string code)
        {
            Add(code);
        }

        public void Add(string code)
        {
            Codes.Add(code);
        }
    }
}
