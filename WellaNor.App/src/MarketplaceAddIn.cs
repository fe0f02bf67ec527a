using Microsoft.Win32;
using System;
using System.Configuration;

namespace WellaNor.App
{
    /// System's side of adding the Word Office Add-in from Microsoft 
    /// Marketplace to Word: 
    /// Office reads the user's asked add-ins from 
    /// HKCU\Software\Microsoft\Office\16.0\Wef\AutoInstallAddins\Word.
    sealed class MarketplaceAddIn
    {
        public enum Outcome
        {
            /// No Asset id built in, so nothing to do
            Off,

            /// No Word at all on the machine
            NoWord,

            /// Word's build doesn't support Marketplace add-ins
            WordTooOld,
            
            /// Office Store switched off for this user, so Office will never offer Marketplace add-ins
            StoreDisabled,
            
            /// Already asked this exact add-in at an earlier start
            AlreadyAsked,
            
            /// The add-in is now in the asked list 
            Asked,
        }

        /// <summary> Office's auto-install key, where StoreDisabled is read </summary>
        internal const string AutoInstallKey = @"Software\Microsoft\Office\16.0\Wef\AutoInstallAddins";

        /// <summary> Where the asked asset id is written </summary>
        internal const string AddInKey = AutoInstallKey + @"\Word\WellaNor";

        /// <summary> Where Word's build number is read </summary>
        internal const string WordBuildKey = @"Software\Microsoft\Office\16.0\Common\Experiment\Word";

        /// <summary> First Word 16.0 build that adds a Marketplace add-in for an app </summary>
        const int marketplaceAddInsFrom = 18227;

        readonly RegistryKey user;
        readonly string assetId;
        
        public MarketplaceAddIn(RegistryKey user, string assetId)
        {
            this.user = user;
            this.assetId = assetId;
        }

        /// <summary> Today's user </summary>
        public static MarketplaceAddIn Current
            => new(Registry.CurrentUser, ConfigurationManager.AppSettings["MarketplaceAssetId"]);
    
        /// <summary>
        /// Asks Office to add the add-in, unless something on the machine stands in the way
        /// </summary>
        public Outcome Ask()
        {
            // A blank or whitespace-only id counts as no id, so the registry is never touched.
            if (string.IsNullOrWhiteSpace(assetId))
                return Outcome.Off;

            using (RegistryKey build = user.OpenSubKey(WordBuildKey))
            {
                // A missing key, a missing or non-string BuildNumber, or text that isn't a version
                // all count as no Word.
                if (!Version.TryParse(build?.GetValue("BuildNumber") as string, out var version))
                    return Outcome.NoWord;

                // Build is the third part: "16.0.18130.20000" gives 18130, below 18227, so Word is
                // too old. A two-part value has Build -1 and is too old too. Other majors pass.
                if (version.Major == 16 && version.Build < marketplaceAddInsFrom)
                    return Outcome.WordTooOld;
            }

            using (RegistryKey wef = user.OpenSubKey(AutoInstallKey))
            {
                // Only a DWORD equal to 1 blocks the request. Any other type or value lets it go
                // ahead.
                if (wef?.GetValue("StoreDisabled") is int off && off == 1)
                    return Outcome.StoreDisabled;
            }
            
            // The key is created only after every check passes, so a refused request writes
            // nothing. CreateSubKey opens it writable and makes it if absent.
            var requested = user.CreateSubKey(AddInKey);
            try
            {
                // This is an ordinal match on the trimmed id, so a repeat start writes nothing,
                // while a different id replaces the old one.
                if (requested.GetValue("AssetIds") as string == assetId.Trim())
                    return Outcome.AlreadyAsked;

                requested.SetValue("AssetIds", assetId.Trim());
                return Outcome.Asked;
            }
            finally
            {
                requested?.Dispose();
            }
        }
        
        /// <summary>
        /// Wording of the outcome to the log
        /// </summary>
        public static string Said(Outcome outcome) => outcome switch
        {
            Outcome.NoWord
                => "Word add-in not asked for: Word for Microsoft 365 is not on this computer.",
            Outcome.WordTooOld
                => "Word add-in not asked for: Word is older than build 16.0."
                   + marketplaceAddInsFrom + ", the first that adds a Marketplace add-in for an app.",
            Outcome.StoreDisabled
                => "Word add-in not asked for: the Office Store is turned off for this user " +
                   "(StoreDisabled).",
            Outcome.Asked
                => "Asked Office to add the Word add-in from Microsoft Marketplace at Word's next " +
                   "start.",
            _ => null,
        };
    }
}
