/*
 * Names a module and whether it is enabled; UserConfigUtility matches on Name.
 */
namespace Elrelio.Client.Data.Shared
{
    public class UserModule
    {
        public string Name { get; set; }
        public bool Enabled { get; set; }
    }
}
