/*
 * Property bag for one contact, holding account, group, identifiers, name, email, phone, color,
 * image and schedule, all as strings with no validation.
 */
namespace QuadeVan.Models.API
{
    public class ContactMeta
    {
        public string Account { get; set; }

        public string Color { get; set; }

        public string ContactGroup { get; set; }

        public string Email { get; set; }

        public string Id { get; set; }

        public string Image { get; set; }

        public string Phone { get; set; }

        public string ContactId { get; set; }

        public string Name { get; set; }

        public string Schedule { get; set; }
    }
}
