/*
 * Value record carrying three strings: a directory, an executable and a SHA-256 value.
 */
namespace ElvoVan;

internal sealed record PreparedUpdate(string Directory, string Executable, string Sha256);
