/*
 * Keeps a per-user device license. The constructor loads DPAPI-protected JSON state from disk.
 * Refresh registers the device once, then fetches a signed status payload and checks its signature
 * against a public key whose SHA-256 hash must match a fixed pin, then persists it through Save.
 * Allowed and Description re-verify the stored payload on every read and compare its times with
 * the clock and a stored high-water mark. Heartbeat and Pair send the stored device id and secret,
 * and Pair runs Refresh first so a registration exists.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace MelmeVex
{
    public sealed class WindowsLicense
    {
        /// <summary>
        /// Base address prepended to every route in Call; Pair also requires the returned pairing
        /// address to use this same host.
        /// </summary>
        const string Root = "https://license.example";
        /// <summary>
        /// Lowercase hex SHA-256 of the DER public key; Verify rejects any server-supplied key
        /// whose hash differs from this value.
        /// </summary>
        const string Pin = "4ec7a4b61d7b236dd173810003e8bb1f1654e7749bbc757370d1111ef96bd993";
        /// <summary>
        /// Filled by the constructor, changed by Refresh and written to disk only through Save.
        /// </summary>
        LicenseState state;
        /// <summary>
        /// Re-entry guard, so a Refresh started while another is pending returns at once without
        /// doing anything.
        /// </summary>
        bool busy;
        bool presenceBusy;
        /// <summary>
        /// Empty after a successful Refresh; otherwise a user message, where exception text is kept
        /// only if it starts with "LIC-".
        /// </summary>
        public string Error = "";
        /// <summary>
        /// Hashes the machine-wide registry GUID with a fixed prefix into 64 lowercase hex
        /// characters. It returns empty when the value is missing, shorter than 8 characters or
        /// unreadable, and Call then leaves out the fingerprint header.
        /// </summary>
        static string Fingerprint()
        {
            try
            {
                object value = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null);
                string guid = value as string;
                if (string.IsNullOrWhiteSpace(guid) || guid.Length < 8) return "";
                using (SHA256 hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("vibe-install-v1:windows:" + guid.ToLowerInvariant()))).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }
        string PathName { get { return Path.Combine(Storage.DirectoryPath, "license.bin"); } }
        public WindowsLicense()
        {
            // Any read, unprotect or parse failure, including a missing file, falls back to an
            // empty LicenseState.
            try { state = Json.Parse<LicenseState>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(PathName), null, DataProtectionScope.CurrentUser))); }
            catch { state = new LicenseState(); }
        }
        public Task<Dictionary<string,object>> WebCall(string method,string path,object body,CancellationToken cancel)
        {
            return RemoteTransport.Call(method, path, cancel, null, body, state.Id, state.Secret);
        }
        public string Code { get { return state.Code; } }
        /// <summary>
        /// Writes a .tmp sibling first and then swaps it in, so an interrupted write leaves the
        /// previous file intact. File.Replace needs an existing destination, which is why the first
        /// save uses Move.
        /// </summary>
        void Save()
        {
            Directory.CreateDirectory(Storage.DirectoryPath);
            string temporary = PathName + ".tmp";
            File.WriteAllBytes(temporary, ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Stringify(state)), null, DataProtectionScope.CurrentUser));
            if (File.Exists(PathName)) File.Replace(temporary, PathName, null);
            else File.Move(temporary, PathName);
        }
        /// <summary>
        /// Uses a new client per request, with redirects off and a 20 second timeout. A non-success
        /// status throws from EnsureSuccessStatusCode. When auth is true, the device id, the
        /// fingerprint if one exists and the bearer secret are sent.
        /// </summary>
        async Task<Dictionary<string,object>> Call(string route,object body,bool auth)
        {
            using (var handler = new HttpClientHandler { AllowAutoRedirect = false })
            using (var client = new HttpClient(handler))
            {
                client.Timeout = TimeSpan.FromSeconds(20);
                if (auth)
                {
                    client.DefaultRequestHeaders.Add("X-Device-ID", state.Id);
                    string fingerprint = Fingerprint();
                    if (fingerprint.Length > 0) client.DefaultRequestHeaders.Add("X-Device-Fingerprint", fingerprint);
                    client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", state.Secret);
                }
                using (var content = new StringContent(Json.Stringify(body), Encoding.UTF8, "application/json"))
                using (HttpResponseMessage response = await client.PostAsync(Root + route, content))
                {
                    response.EnsureSuccessStatusCode();
                    return Json.Object(await response.Content.ReadAsStringAsync());
                }
            }
        }
        /// <summary>
        /// Turns base64url into standard base64 and pads to a multiple of four, e.g. length 6 gives
        /// (6+3)/4*4 = 8, so two '=' are added.
        /// </summary>
        public static byte[] Decode(string value)
        {
            value = value.Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(value.PadRight((value.Length + 3) / 4 * 4, '='));
        }
        /// <summary>
        /// Reads one DER tag-length-value with the expected tag, returns its content and moves
        /// offset past it. A length byte below 0x80 is used as is. A long form such as 0x82 0x01
        /// 0x00 reads two more bytes, giving 256. Checked arithmetic and the bounds test reject
        /// overflow or overrun.
        /// </summary>
        static byte[] Element(byte[] data, ref int offset, int tag)
        {
            if (offset >= data.Length || data[offset++] != tag) throw new Exception("Invalid public key");
            int length = data[offset++];
            if ((length & 0x80) != 0)
            {
                int bytes = length & 0x7F;
                if (bytes == 0 || bytes > 4) throw new Exception("Invalid key length");
                length = 0;
                while (bytes-- > 0) length = checked(length * 256 + data[offset++]);
            }
            if (length < 0 || offset + length > data.Length) throw new Exception("Invalid key length");
            byte[] value = data.Skip(offset).Take(length).ToArray();
            offset += length;
            return value;
        }
        /// <summary>
        /// Walks SubjectPublicKeyInfo: the outer SEQUENCE, then the algorithm SEQUENCE, which is
        /// skipped, then a BIT STRING holding an RSAPublicKey SEQUENCE of modulus and exponent
        /// INTEGERs.
        /// </summary>
        public static RSAParameters ReadKey(byte[] data)
        {
            int offset = 0;
            byte[] spki = Element(data, ref offset, 0x30);
            offset = 0;
            Element(spki, ref offset, 0x30);
            byte[] bits = Element(spki, ref offset, 0x03);
            if (bits.Length < 2 || bits[0] != 0) throw new Exception("Invalid key");
            // Skips the BIT STRING's unused-bits byte, which was required to be zero above.
            offset = 1;
            byte[] rsa = Element(bits, ref offset, 0x30);
            offset = 0;
            byte[] modulus = Element(rsa, ref offset, 0x02);
            byte[] exponent = Element(rsa, ref offset, 0x02);
            // DER prefixes a zero byte to keep a high-bit modulus positive; RSAParameters expects
            // the bare unsigned value.
            if (modulus.Length > 0 && modulus[0] == 0) modulus = modulus.Skip(1).ToArray();
            return new RSAParameters { Modulus = modulus, Exponent = exponent };
        }
        /// <summary>
        /// Strips the PEM armor and checks the pin before importing the key. It then verifies an
        /// RSA PKCS#1 v1.5 SHA-256 signature over the decoded payload bytes. Any exception yields
        /// false.
        /// </summary>
        public static bool Verify(string payload, string signature, string pem)
        {
            try {
                byte[] spki = Convert.FromBase64String(pem.Replace("-----BEGIN PUBLIC KEY-----", "").Replace("-----END PUBLIC KEY-----", "").Replace("\r", "").Replace("\n", "").Trim());
                using (SHA256 sha = SHA256.Create()) if (BitConverter.ToString(sha.ComputeHash(spki)).Replace("-", "").ToLowerInvariant() != Pin) return false;
                using (var rsa = new RSACryptoServiceProvider())
                { rsa.ImportParameters(ReadKey(spki)); return rsa.VerifyData(Decode(payload), CryptoConfig.MapNameToOID("SHA256"), Decode(signature)); }
            } catch { return false; }
        }
        /// <summary>
        /// Re-verifies the stored triple on each call. It returns null when the signature fails or
        /// the payload names another device.
        /// </summary>
        Dictionary<string,object> Payload()
        {
            if (!Verify(state.Payload,state.Signature,state.PublicKey)) return null;
            Dictionary<string,object> p = Json.Object(Encoding.UTF8.GetString(Decode(state.Payload)));
            return Json.S(p,"device_id")==state.Id?p:null;
        }
        static long Stamp() { return DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }
        /// <summary>
        /// Requires now+300 &gt;= MaxTime, now &gt;= issued_at-300, now &lt; valid_until and an
        /// accepted state. For example, with MaxTime 10000 and a clock reading 9600, 9900 &lt;
        /// 10000 gives false, so a clock set back more than five minutes fails the check.
        /// </summary>
        public bool Allowed
        {
            get
            {
                try
                {
                    Dictionary<string,object> p=Payload(); if(p==null) return false;
                    long now=Stamp(), issued=Json.N(Json.S(p,"issued_at")); string st=Json.S(p,"state");
                    return now+300>=state.MaxTime && now>=issued-300 && now<Json.N(Json.S(p,"valid_until")) && (st=="Fizetett"||st=="Probaido"||st=="Próbaidő");
                }
                catch { return false; }
            }
        }
        /// <summary>
        /// Lifetime licenses skip the date. Otherwise the label depends on state and Allowed,
        /// followed by license_until in local time.
        /// </summary>
        public string Description
        {
            get
            {
                try
                {
                    Dictionary<string,object> p=Payload(); if(p==null) return "Licenc ellenőrzése szükséges";
                    if(Json.S(p,"license_type")=="lifetime") return "Örökös licenc · nincs lejárat";
                    long until=Json.N(Json.S(p,"license_until"));
                    string label=Json.S(p,"state")=="Fizetett"?"Aktív licenc":"Próbaidő";
                    return (Allowed?label:"Lejárt / ellenőrizendő licenc")+" · "+DateTimeOffset.FromUnixTimeSeconds(until).LocalDateTime.ToString("yyyy.MM.dd. HH:mm");
                }
                catch { return "Licenc ellenőrzése szükséges"; }
            }
        }
        /// <summary>
        /// Skipped while unregistered or while another heartbeat is pending; failures are
        /// swallowed.
        /// </summary>
        public async Task Heartbeat(bool active)
        {
            if(presenceBusy || state.Id.Length==0 || state.Secret.Length==0) return;
            presenceBusy=true;
            try { await Call("/api/device/heartbeat",new{active=active},true); }
            catch {}
            finally { presenceBusy=false; }
        }
        public async Task Refresh()
        {
            if (busy) return; busy = true;
            try {
                // Registration is unauthenticated and runs only while no device id is stored.
                if (state.Id.Length == 0) {
                    Dictionary<string,object> registered = await Call("/api/device/register", new { platform="windows", name="MelmeVex Windows", fingerprint=Fingerprint() }, false);
                    state.Id = Json.S(registered, "device_id"); state.Secret = Json.S(registered, "device_secret"); state.Code = Json.S(registered, "device_code");
                    // Both id and secret must be present before the registration is saved.
                    if (state.Id.Length == 0 || state.Secret.Length == 0) throw new Exception();
                    Save();
                }
                Dictionary<string,object> root = await Call("/api/device/status", new { }, true);
                string payload = Json.S(root,"payload"), signature = Json.S(root,"signature"), key = Json.S(root,"public_key");
                if (!Verify(payload, signature, key)) throw new Exception("LIC-KEY: A szerver aláírása nem ellenőrizhető.");
                Dictionary<string,object> p = Json.Object(Encoding.UTF8.GetString(Decode(payload)));
                // The payload is stored only after its signature and device id both check out.
                if (Json.S(p, "device_id") != state.Id) throw new Exception("A licenc másik eszközhöz tartozik.");
                state.Payload = payload; state.Signature = signature; state.PublicKey = key;
                // MaxTime only grows, taking the largest of its old value, now and issued_at,
                // which Allowed uses to detect a clock moved backward.
                state.MaxTime = Math.Max(state.MaxTime, Math.Max(Stamp(), Json.N(Json.S(p,"issued_at")))); Save(); Error="";
            } catch(Exception ex) { Error=ex.Message.StartsWith("LIC-")?ex.Message:"Nem sikerült a licenc frissítése. Ellenőrizd a kapcsolatot, majd próbáld újra."; }
            finally { busy = false; }
        }
        /// <summary>
        /// Refresh puts its failures into Error instead of throwing, so a missing id is rethrown
        /// here with that message. The pairing address must be absolute https on the expected host
        /// with path /pair before it is returned.
        /// </summary>
        public async Task<string> Pair()
        {
            await Refresh();
            if(state.Id.Length==0) throw new Exception(Error);
            Dictionary<string,object> pairing=await Call("/api/device/pair",new{},true);
            Uri url; string value=Json.S(pairing,"pairing_url");
            if(!Uri.TryCreate(value,UriKind.Absolute,out url) || url.Scheme!="https" || url.Host!="license.example" || url.AbsolutePath!="/pair") throw new Exception("Érvénytelen párosítási cím.");
            return value;
        }
    }
}
