/*
 * Identifies a customer by ID and name, with a login-allowed flag.
 */
namespace QuadeVan.Models.API
{
    public class CustomerMeta
    {
        public int ID { get; set; }

        public string CustomerName { get; set; }

        public bool AllowLogin { get; set; }
    }
}
