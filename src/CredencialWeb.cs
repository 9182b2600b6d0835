/*
 * Pairs a username with a password in a record compared by value.
 */
namespace GarteTo;

public sealed record CredencialWeb(string Username, string Password);
