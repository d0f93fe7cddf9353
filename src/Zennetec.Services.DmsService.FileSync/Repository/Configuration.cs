using System.ComponentModel.DataAnnotations;

namespace Zennetec.Services.DmsService.FileSync.Repository
{
    /// <summary>
    /// A stored key/value pair, such as the saved folder tree state.
    /// </summary>
    public class Configuration
    {
        [Key]
        public string Key { get; set; }

        public string Value { get; set; }

        public Configuration(string key, string value)
        {
            Key = key;
            Value = value;
        }
    }
}
