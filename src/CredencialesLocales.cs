/*
 * Reads a username and password for a named entry under "entries" in the same JSON file as
 * CredencialesBd. Unlike LeerFraseCryptoJson, it lets malformed JSON or read errors throw.
 */
using System.Text.Json;

namespace GarteTo;

public static class CredencialesLocales
{
    public static CredencialWeb? LeerEntrada(string clave)
    {
        var path = RobotConfig.CredencialesJsonPath;
        if (!File.Exists(path))
            return null;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty("entries", out var entries))
            return null;
        if (!entries.TryGetProperty(clave, out var ent))
            return null;
        // Prop returns null only for missing or non-string values, so "" ends the chain.
        // {"username":"","email":"a"} yields "" and then null below.
        string? user = Prop(ent, "username") ?? Prop(ent, "email") ?? Prop(ent, "user");
        string? pass = Prop(ent, "password") ?? Prop(ent, "token");
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(pass))
            return null;
        return new CredencialWeb(user, pass);
    }

    private static string? Prop(JsonElement el, string nombre)
    {
        if (!el.TryGetProperty(nombre, out var v) || v.ValueKind != JsonValueKind.String)
            return null;
        return v.GetString();
    }
}
