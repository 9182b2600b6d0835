/*
 * Looks up an employee's web login in a MySQL table and decrypts its stored password with AES. The
 * passphrase comes from the local JSON credentials file. LeerPorEmpleadoAsync reads one row and
 * drops inactive or blank ones, then hands the ciphertext to DescifrarPassword. DescifrarPassword
 * gets its key from ClaveAes, which hashes the phrase returned by LeerFraseCryptoJson.
 * ListarUsuariosAutoAuthAsync separately lists employee codes flagged for auto-authorisation. Each
 * call opens its own connection, and the JSON file is reread on every decryption.
 */
using MySqlConnector;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GarteTo;

public static class CredencialesBd
{
    /// <summary>
    /// Name of the entry under "entries" in the JSON file that holds the passphrase; it also
    /// appears in ClaveAes's error message.
    /// </summary>
    public const string ClaveCryptoJson = "lornerel.crypto";

    /// <summary>
    /// Connection and query errors propagate. Every other failure path returns null.
    /// </summary>
    public static async Task<CredencialWeb?> LeerPorEmpleadoAsync(int codEmpleado)
    {
        if (codEmpleado <= 0)
            return null;

        // These settings are repeated in ListarUsuariosAutoAuthAsync, so a change here must be
        // made there too.
        var csb = new MySqlConnectionStringBuilder
        {
            Server = RobotConfig.DbHost,
            Port = RobotConfig.DbPort,
            UserID = "robot.usuario",
            Password = "<DB_PASSWORD>",
            Database = "intranet",
            AllowUserVariables = true,
            AllowPublicKeyRetrieval = true,
            SslMode = MySqlSslMode.Required
        };
        var cs = csb.ConnectionString;

        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync();

        await using var cmd = new MySqlCommand(
            @"SELECT ep_username, ep_password_enc, activo
FROM CalveTix_lornerel_credenciales_usuario
WHERE cod_empleado=@c LIMIT 1", conn);
        cmd.Parameters.AddWithValue("@c", codEmpleado);

        await using var r = await cmd.ExecuteReaderAsync();
        if (!await r.ReadAsync())
            return null;

        // Only an explicit 0 rejects the row; a NULL activo counts as active.
        if (!r.IsDBNull(2) && Convert.ToInt32(r.GetValue(2)) == 0)
            return null;

        // NULL columns become "", so the blank check below rejects both NULL and empty values.
        string user = r.IsDBNull(0) ? "" : r.GetString(0);
        string encB64 = r.IsDBNull(1) ? "" : r.GetString(1);
        if (string.IsNullOrWhiteSpace(user) || string.IsNullOrWhiteSpace(encB64))
            return null;

        // Any decryption failure, such as bad Base64, padding or a wrong or missing key, yields
        // null, the same as a missing credential.
        try
        {
            var pass = DescifrarPassword(encB64);
            // A ciphertext that decrypts to blank text is treated like a missing credential.
            if (string.IsNullOrWhiteSpace(pass))
                return null;
            return new CredencialWeb(user, pass);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns codes only for rows with activo=1 and auto_autorizar_15min=1, or an empty list when
    /// none match.
    /// </summary>
    public static async Task<List<int>> ListarUsuariosAutoAuthAsync()
    {
        var csb = new MySqlConnectionStringBuilder
        {
            Server = RobotConfig.DbHost,
            Port = RobotConfig.DbPort,
            UserID = "robot.usuario",
            Password = "<DB_PASSWORD>",
            Database = "intranet",
            AllowUserVariables = true,
            AllowPublicKeyRetrieval = true,
            SslMode = MySqlSslMode.Required
        };
        var cs = csb.ConnectionString;

        await using var conn = new MySqlConnection(cs);
        await conn.OpenAsync();

        await using var cmd = new MySqlCommand(
            @"SELECT cod_empleado FROM CalveTix_lornerel_credenciales_usuario
WHERE activo=1 AND auto_autorizar_15min=1", conn);

        var ids = new List<int>();
        await using var r = await cmd.ExecuteReaderAsync();
        while (await r.ReadAsync())
        {
            ids.Add(r.GetInt32(0));
        }

        return ids;
    }

    /// <summary>
    /// Formato legado/app: bytes cifrados = IV(16) + ciphertext.
    /// </summary>
    public static string DescifrarPassword(string encBase64)
    {
        // Invalid Base64 throws here. A 48-byte result splits into a 16-byte IV and 32 bytes of
        // ciphertext, while 16 bytes or fewer leaves no ciphertext.
        var all = Convert.FromBase64String(encBase64);
        if (all.Length <= 16)
            throw new InvalidDataException("ep_password_enc inválido");
        using var aes = Aes.Create();
        // Reads the JSON file on every call and throws when no passphrase is found.
        aes.Key = ClaveAes();
        var iv = new byte[16];
        Buffer.BlockCopy(all, 0, iv, 0, 16);
        aes.IV = iv;
        using (var ms = new MemoryStream(all, 16, all.Length - 16))
        using (var crypto = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
        using (var mo = new MemoryStream())
        {
            // Aes.Create defaults to CBC with PKCS7 padding, so a wrong key usually fails here
            // with a padding error.
            crypto.CopyTo(mo);
            return Encoding.UTF8.GetString(mo.ToArray());
        }
    }

    /// <summary>
    /// SHA-256 always gives 32 bytes, so any phrase length becomes a valid AES-256 key. Without a
    /// key in the JSON settings file nothing can be decrypted.
    /// </summary>
    private static byte[] ClaveAes()
    {
        var frase = LeerFraseCryptoJson();
        if (string.IsNullOrWhiteSpace(frase))
            throw new InvalidDataException($"sin clave {ClaveCryptoJson} en credentials.local.json");
        return SHA256.HashData(Encoding.UTF8.GetBytes(frase));
    }

    /// <summary>
    /// Reads entries.lornerel.crypto and returns its first non-blank string among key, password,
    /// token and secret, or null. A missing file, malformed JSON and any read error are all
    /// swallowed as null.
    /// </summary>
    public static string? LeerFraseCryptoJson()
    {
        try
        {
            var path = RobotConfig.CredencialesJsonPath;
            if (!File.Exists(path))
                return null;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            if (!doc.RootElement.TryGetProperty("entries", out var entries))
                return null;
            if (!entries.TryGetProperty(ClaveCryptoJson, out var cry))
                return null;
            // Array order sets priority: with "password":"" and "token":"x", the result is "x".
            foreach (var prop in new[] { "key", "password", "token", "secret" })
            {
                if (cry.TryGetProperty(prop, out var kv) && kv.ValueKind == JsonValueKind.String)
                {
                    var v = kv.GetString();
                    if (!string.IsNullOrWhiteSpace(v))
                        return v;
                }
            }
        }
        catch
        {
            // ignore
        }
        return null;
    }
}
