/*
 * Derives a stable workstation identifier from a saved StartId setting and stores the chosen
 * network card's MAC and IPv4 address next to it. The constructor calls GetStartID once. That
 * method branches on the saved StartId's length and suffix, may replace it with a new GUID
 * carrying a one-letter suffix, and returns an uppercase MD5 hex digest. CalculateMD5Hash makes
 * the 32-character digests that both the identifier and the length-32 case rely on.
 * GetTheFastestNetworkCard picks the adapter whose address is stored, and settings are saved on
 * each path of GetStartID that doesn't throw.
 */
namespace PageControlSpoolMonitor
{
    using System;
    using System.Linq;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Text;
    using Easy.Logger;
    using Easy.Logger.Interfaces;
    using System.Security.Cryptography;

    public class AuthObj
    {
        private readonly ILogService logService;
        private readonly IEasyLogger logger;

        public AuthObj()
        {
            // Settings must be assigned before GetStartID runs, since every branch reads and
            // writes it.
            Settings = Properties.Settings.Default;
            this.logService = Log4NetService.Instance;
            this.logger = this.logService.GetLogger("BravilorAPIShared.AuthObj");
            // The setter stores into procid, so the debug line logs the value just returned. A
            // null result skips the log.
            identifier = GetStartID();
            if (identifier != null)
                this.logger.Debug("StartID updated: " + procid + " place:" + Settings.place + " ip:" + Settings.controllerIp + " mac:" + Settings.controllerMac);
        }

        private Properties.Settings Settings { get; }

        private string procid;

        public string identifier { get => procid; set { procid = value; } }

        private string GetStartID()
        {
            string StartID = null;
            try
            {
                var networkCards = NetworkInterface.GetAllNetworkInterfaces();

                NetworkInterface NetworkCard = null;
                // Case 1: anything shorter than a digest, including empty, becomes a GUID plus
                // "-p" (36 + 2 = 38 characters). That fails the two checks below and falls into
                // the final else branch, which hashes it and picks the card again with the shorter
                // blacklist.
                if (Settings.StartId.Length < 32)
                {
                    //Case 1 New GUID has to be generated
                    NetworkCard = GetTheFastestNetworkCard(networkCards, "virtual", "bluetooth", "loopback", "microsoft", "tap-windows");
                    Settings.StartId = Guid.NewGuid().ToString() + "-p";
                    logger.Info("Generating new StardId - " + Settings.StartId);
                }
                // Exactly 32 characters is compared against the digest of each adapter
                // description, so the adapters are rehashed to find it.
                if (Settings.StartId.Length == 32)
                {
                    if (networkCards.Where(ni => CalculateMD5Hash(ni.Description).Equals(Settings.StartId)).Count() < 1)
                    {
                        //Case 4 This string is exactly 32 length and nonexistant then MAC ID
                        Settings.StartId = Guid.NewGuid().ToString() + "-g";
                        // No adapter matched, so the setting becomes a new GUID with "-g" and no
                        // card is chosen. The method then returns at the null-card check without
                        // touching the stored MAC or IP.
                        StartID = CalculateMD5Hash(Settings.StartId);
                    }
                    else
                    {
                        //Case 3 This string is exactly 32 length and exist it is a MACID
                        NetworkCard = networkCards.Where(ni => CalculateMD5Hash(ni.Description).Equals(Settings.StartId)).First();
                        // The identifier is the digest of the MAC written as dash-separated
                        // uppercase byte pairs, e.g. bytes 00 1A 2B give "00-1A-2B".
                        StartID = CalculateMD5Hash(string.Join("-", NetworkCard.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")).ToArray()));
                    }

                }
                else if (Settings.StartId.Length == 33 && Settings.StartId.Substring(32) == "s")
                {
                    //Case 5 StardardSN received from Server
                    Settings.StartId = Guid.NewGuid().ToString() + "-j";
                    // A 33-character value ending in "s" is swapped for a GUID with "-j". On later
                    // starts it has 38 characters and goes to the final branch.
                    StartID = CalculateMD5Hash(Settings.StartId);
                    NetworkCard = GetTheFastestNetworkCard(networkCards, "virtual", "bluetooth", "loopback");

                }
                else
                {
                    //Case 2 This string exists and has to be the right GUID-p or GUID-j
                    NetworkCard = GetTheFastestNetworkCard(networkCards, "virtual", "bluetooth", "loopback");
                    // Saved values such as "GUID-p" or "GUID-j" are hashed as they stand, so the
                    // same setting yields the same identifier on each start.
                    StartID = CalculateMD5Hash(Settings.StartId);
                }

                // Without a qualifying adapter, only the StartId is saved.
                if (NetworkCard == null)
                {
                    Settings.Save();
                    return StartID;
                }

                //We want the StartId standard but also the network card MAC and IP
                Settings.controllerMac = string.Join("-", NetworkCard.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")).ToArray());


                //Get the first ipv4 which is not loopback
                foreach (UnicastIPAddressInformation ip in NetworkCard.GetIPProperties().UnicastAddresses)
                {
                    // Each matching address overwrites the one before, so the last IPv4
                    // non-loopback entry in the list is the one stored.
                    if (ip.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip.Address))
                    {
                        Settings.controllerIp = ip.Address.ToString();
                    }
                }
                Settings.Save();
                return StartID;

            }
            catch (Exception e)
            {
                // Any exception lands here, including the one raised when the StartId setting is
                // null. Whatever StartID holds so far, possibly null, is returned, and the
                // settings may be left unsaved.
                logger.Warn("There was an error getting StartID: " + e);
                return StartID;
            }
        }

        /// <summary>
        /// Keeps adapters that are up, not of loopback type, and whose lowercased name and
        /// description contain none of the blacklist terms. It then returns the one with the
        /// highest reported Speed, or null if none remain.
        /// </summary>
        private static NetworkInterface GetTheFastestNetworkCard(NetworkInterface[] networks, params string[] blacklist)
        {
            return networks
                .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback && !blacklist.Any(ni.Name.ToLower().Contains) && !blacklist.Any(ni.Description.ToLower().Contains))
                .OrderByDescending(ni => ni.Speed)
                .FirstOrDefault();
        }

        private string pwd;
        public string password { get => Settings.password; set { pwd = value; } }

        /// <summary>
        /// ASCII-encodes the input, hashes it and writes each of the 16 digest bytes as two
        /// uppercase hex digits, giving the 32 characters that GetStartID tests for.
        /// </summary>
        public string CalculateMD5Hash(string input)
        {
            // step 1, calculate MD5 hash from input
            MD5 md5 = System.Security.Cryptography.MD5.Create();
            byte[] inputBytes = System.Text.Encoding.ASCII.GetBytes(input);
            byte[] hash = md5.ComputeHash(inputBytes);

            // step 2, convert byte array to hex string
            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < hash.Length; i++)
            {
                sb.Append(hash[i].ToString("X2"));
            }
            return sb.ToString();
        }

    }
}
