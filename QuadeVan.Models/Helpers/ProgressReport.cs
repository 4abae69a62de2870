namespace QuadeVan.Models.Helpers
{
}
