namespace ElvoVan;

internal sealed record CharacterPreview(string Name, string Realm, int Records, int NewRecords, string Dates);
