/*
 * Stand-in for the Windows Runtime's Windows.Networking.Connectivity, as the .NET projection shows
 * it to C#, where there is no Windows: only the members the desktop host calls. This machine has
 * no connection profiles, so there is no internet profile and the profile list is empty.
 */
using System;
using System.Collections.Generic;

namespace Windows.Networking.Connectivity {
    public delegate void NetworkStatusChangedEventHandler(object sender);

    public enum NetworkConnectivityLevel {
        None = 0,
        LocalAccess = 1,
        ConstrainedInternetAccess = 2,
        InternetAccess = 3
    }

    public static class NetworkInformation {
        // Declared for the host's handler; without connection profiles there is no change to report.
#pragma warning disable 0067
        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;
#pragma warning restore 0067

        public static ConnectionProfile GetInternetConnectionProfile() {
            return null;
        }

        public static IReadOnlyList<ConnectionProfile> GetConnectionProfiles() {
            return new ConnectionProfile[0];
        }
    }

    public sealed class ConnectionProfile {
        private readonly NetworkConnectivityLevel level;
        private readonly byte? signalBars;

        internal ConnectionProfile(string profileName, NetworkAdapter networkAdapter, bool isWlanConnectionProfile, NetworkConnectivityLevel level, byte? signalBars) {
            ProfileName = profileName;
            NetworkAdapter = networkAdapter;
            IsWlanConnectionProfile = isWlanConnectionProfile;
            this.level = level;
            this.signalBars = signalBars;
        }

        public string ProfileName { get; }
        public NetworkAdapter NetworkAdapter { get; }
        public bool IsWlanConnectionProfile { get; }

        public NetworkConnectivityLevel GetNetworkConnectivityLevel() {
            return level;
        }

        public byte? GetSignalBars() {
            return signalBars;
        }
    }

    public sealed class NetworkAdapter {
        internal NetworkAdapter(Guid networkAdapterId, uint ianaInterfaceType) {
            NetworkAdapterId = networkAdapterId;
            IanaInterfaceType = ianaInterfaceType;
        }

        public Guid NetworkAdapterId { get; }
        public uint IanaInterfaceType { get; }
    }
}
