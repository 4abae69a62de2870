namespace QuadeVan.Models.Json
{
    // The namespace of the server's JSON reply types, imported by SyncAccess and
    // SyncResponseHandler; the replies they read so far are parsed as JObject.
}
