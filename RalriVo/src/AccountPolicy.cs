/*
 * Validates sign-up forms and keeps an in-memory, per-instance account store, keyed by ID without
 * regard to case. Register runs Registration.Validate and turns the first error message it finds
 * into an ArgumentException. It stores a salted PBKDF2-SHA256 hash and returns a six-digit code.
 * Login refuses an account until Verify has accepted that code. Signed-in state lives in two
 * properties, which every Login call and SignOut reset first.
 */
namespace RalriVo {
    using System; using System.Collections.Generic; using System.Security.Cryptography; using System.Text.RegularExpressions;
    internal static class AccountIdPolicy {
        /// <summary>
        /// Strips non-alphanumerics and folds look-alike digits and "l" onto letters, so
        /// "Zun0_Ta1k" and "ralrivo" both reduce to "zunotaik". Each reserved name passes through
        /// the same mapping before comparing.
        /// </summary>
        private static string Canonical(string value) { string normalized=Regex.Replace((value ?? "").ToLowerInvariant(),"[^a-z0-9]",""); return normalized.Replace('0','o').Replace('1','i').Replace('3','e').Replace('4','a').Replace('5','s').Replace('7','t').Replace('l','i'); }
        /// <summary>
        /// Brand names are blocked anywhere in the ID, official prefixes only at the start, and
        /// "alratra" only as the whole ID.
        /// </summary>
        internal static bool Reserved(string value) { string normalized=Canonical(value); foreach(string brand in new[] {"velsavo","viettalk","ralrivo"}) if(normalized.Contains(Canonical(brand))) return true; foreach(string prefix in new[] {"admin","system","moderator","support","official","staff","zunobot"}) if(normalized.StartsWith(Canonical(prefix),StringComparison.Ordinal)) return true; return normalized==Canonical("alratra"); }
    }
    public sealed class Registration {
        public string Id,Nickname,Password,Confirm,Email;
        public string Validate() {
            // One leading letter plus 5–19 more characters gives 6–20 in total; a null Id is
            // matched as empty and fails.
            if(!Regex.IsMatch(Id??"","^[A-Za-z][A-Za-z0-9_]{5,19}$")) return "VelsaVo ID: 6–20 letters, numbers or underscores; start with a letter.";
            if(AccountIdPolicy.Reserved(Id)) return "This VelsaVo ID is reserved for official system identities.";
            // Length is counted after trimming, so "  a  " counts as 1 and passes.
            if(string.IsNullOrWhiteSpace(Nickname) || Nickname.Trim().Length>20) return "Enter a nickname between 1 and 20 characters.";
            // The reserved names must match the whole trimmed nickname, in any letter case, so
            // "alratra fan" is allowed.
            if(Regex.IsMatch(Nickname.Trim(),"^(alratra|alratra bot|system admin)$",RegexOptions.IgnoreCase)) return "This nickname is reserved for official system identities.";
            // Lengths are counted in UTF-16 characters. Confirm must then match exactly, case
            // included.
            if(string.IsNullOrEmpty(Password) || Password.Length<8 || Password.Length>128) return "Use a password between 8 and 128 characters.";
            if(Password!=Confirm) return "Passwords do not match.";
            try { var address=new System.Net.Mail.MailAddress(Email??""); if(address.Address!=Email || !address.Host.Contains(".")) throw new FormatException(); } catch { return "Enter a valid recovery email."; }
            return null;
        }
    }
    public sealed class DemoAuthService : IAuthService {
        public string SignedInId {get;private set;} public string SignedInNickname {get;private set;}
        /// <summary>
        /// Because of the comparer, "Alpha1" and "alpha1" are the same key.
        /// </summary>
        private readonly Dictionary<string,Account> accounts=new Dictionary<string,Account>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 210,000 iterations give a 32-byte output. The same password and salt always yield the
        /// same bytes, which Login relies on to recompute and compare.
        /// </summary>
        private static byte[] Hash(string password,byte[] salt) { using(var pbkdf2=new Rfc2898DeriveBytes(password,salt,210000,HashAlgorithmName.SHA256)) return pbkdf2.GetBytes(32); }
        public string Register(Registration request) {
            var error=request.Validate(); if(error!=null) throw new ArgumentException(error);
            if(accounts.ContainsKey(request.Id)) throw new ArgumentException("This VelsaVo ID is already in use in this demo session.");
            // Email uniqueness is a linear scan, ignoring case.
            foreach(var existing in accounts.Values) if(string.Equals(existing.Email,request.Email,StringComparison.OrdinalIgnoreCase)) throw new ArgumentException("This recovery email is already in use in this demo session.");
            var salt=new byte[16]; var random=new byte[4]; using(var cryptography=RandomNumberGenerator.Create()) { cryptography.GetBytes(salt); cryptography.GetBytes(random); }
            // The random uint is reduced modulo 1,000,000 and zero-padded, so 42 becomes "000042".
            var code=(BitConverter.ToUInt32(random,0)%1000000).ToString("D6");
            accounts.Add(request.Id,new Account{Id=request.Id,Nickname=request.Nickname,Email=request.Email,Salt=salt,Hash=Hash(request.Password,salt),Code=code});
            // The code goes back to the caller instead of being delivered anywhere, and it must be
            // passed to Verify.
            return code;
        }
        /// <summary>
        /// Verification works only once, because it clears Code and sets Verified, so a repeat call
        /// returns false.
        /// </summary>
        public bool Verify(string id,string code) { Account account; if(!accounts.TryGetValue(id,out account) || account.Verified || account.Code!=code) return false; account.Verified=true; account.Code=null; return true; }
        public bool Login(string identity,string password) {
            SignedInId=null; SignedInNickname=null; if(string.IsNullOrEmpty(password) || password.Length>128) return false; Account account;
            // The identity is tried as an ID first, then matched against emails ignoring case. A
            // failed TryGetValue leaves account null, so no match falls through to the null check.
            if(!accounts.TryGetValue(identity,out account)) foreach(var candidate in accounts.Values) if(string.Equals(candidate.Email,identity,StringComparison.OrdinalIgnoreCase)) { account=candidate; break; }
            if(account==null || !account.Verified) return false;
            // The OR over every byte XOR checks all 32 bytes without stopping at the first
            // mismatch.
            var hash=Hash(password,account.Salt); int difference=0; for(int i=0;i<hash.Length;i++) difference|=hash[i]^account.Hash[i];
            if(difference!=0) return false; SignedInId=account.Id; SignedInNickname=account.Nickname; return true;
        }
        public void SignOut() { SignedInId=null; SignedInNickname=null; }
        /// <summary>
        /// The email is ignored, and the same fixed message comes back for any input.
        /// </summary>
        public string Recover(string email) { return "Demo mode does not send recovery email. Production recovery requires a connected authentication service."; }
        private sealed class Account { public string Id,Nickname,Email,Code; public byte[] Salt,Hash; public bool Verified; }
    }
}
