/*
 * Stand-in for the Windows Runtime's Windows.Devices.Radios, as the .NET projection shows it to
 * C#, where there is no Windows: only the members the desktop host calls. This machine has no
 * radios, so the list is empty and the system refuses access to switch one.
 */
using System.Collections.Generic;
using Windows.Foundation;

namespace Windows.Devices.Radios {
    public enum RadioKind {
        Other = 0,
        WiFi = 1,
        MobileBroadband = 2,
        Bluetooth = 3,
        FM = 4
    }

    public enum RadioState {
        Unknown = 0,
        On = 1,
        Off = 2,
        Disabled = 3
    }

    public enum RadioAccessStatus {
        Unspecified = 0,
        Allowed = 1,
        DeniedByUser = 2,
        DeniedBySystem = 3
    }

    public sealed class Radio {
        internal Radio(string name, RadioKind kind, RadioState state) {
            Name = name;
            Kind = kind;
            State = state;
        }

        public string Name { get; }
        public RadioKind Kind { get; }
        public RadioState State { get; private set; }
        public event TypedEventHandler<Radio, object> StateChanged;

        /// <summary>
        /// No radio hardware is present, so the list is empty.
        /// </summary>
        public static IAsyncOperation<IReadOnlyList<Radio>> GetRadiosAsync() {
            return new FinishedOperation<IReadOnlyList<Radio>>(new Radio[0]);
        }

        /// <summary>
        /// Without a radio there is nothing the system lets a program switch.
        /// </summary>
        public static IAsyncOperation<RadioAccessStatus> RequestAccessAsync() {
            return new FinishedOperation<RadioAccessStatus>(RadioAccessStatus.DeniedBySystem);
        }

        /// <summary>
        /// Takes the new state and reports a change to StateChanged.
        /// </summary>
        public IAsyncOperation<RadioAccessStatus> SetStateAsync(RadioState value) {
            if (State != value) {
                State = value;
                StateChanged?.Invoke(this, null);
            }
            return new FinishedOperation<RadioAccessStatus>(RadioAccessStatus.Allowed);
        }
    }
}
