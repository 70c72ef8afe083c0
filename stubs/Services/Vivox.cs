// Stand-in for Unity Vivox (voice chat), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Vivox
{
    /// <summary>What a channel carries.</summary>
    public enum ChatCapability { TextOnly, AudioOnly, TextAndAudio }

    /// <summary>How often participant properties update.</summary>
    public enum ParticipantPropertyUpdateFrequency { OnePerSecond, FivePerSecond, TenPerSecond }

    /// <summary>Where a text-to-speech message is played.</summary>
    public enum TextToSpeechMessageType { RemoteTransmission, LocalPlayback, RemoteTransmissionWithLocalPlayback }

    /// <summary>Login settings.</summary>
    public class LoginOptions
    {
        public string DisplayName;
        public bool EnableTTS;
        public ParticipantPropertyUpdateFrequency ParticipantUpdateFrequency;
    }

    /// <summary>Voice chat. It needs Unity Services, which cannot start here: initializing fails, so no channel is ever joined.</summary>
    public class VivoxService
    {
        public static VivoxService Instance { get; } = new VivoxService();

        public event Action<VivoxParticipant> ParticipantAddedToChannel;
        public event Action<VivoxParticipant> ParticipantRemovedFromChannel;

        public IReadOnlyDictionary<string, ReadOnlyCollection<VivoxParticipant>> ActiveChannels { get; }
            = new Dictionary<string, ReadOnlyCollection<VivoxParticipant>>();
        public bool IsLoggedIn => false;
        public bool IsInputDeviceMuted { get; private set; }

        public void MuteInputDevice() => IsInputDeviceMuted = true;
        public void UnmuteInputDevice() => IsInputDeviceMuted = false;

        public Task InitializeAsync() => Task.FromException(Unavailable());
        public Task LoginAsync(LoginOptions options = null) => Task.FromException(Unavailable());
        public Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability) => Task.FromException(Unavailable());
        public Task LeaveChannelAsync(string channelName) => Task.FromException(Unavailable());
        public void TextToSpeechSendMessage(string message, TextToSpeechMessageType messageType) => throw Unavailable();

        static Exception Unavailable() => new RequestFailedException(0, "Vivox is unavailable: Unity Services are not initialized.");
    }

    /// <summary>Someone in a voice channel; none exists here, as no channel is joined.</summary>
    public class VivoxParticipant
    {
        internal VivoxParticipant() { }

        public string PlayerId { get; }
        public string DisplayName { get; }
        public string ChannelName { get; }
        public bool IsSelf { get; }
        public bool SpeechDetected { get; }
        public double AudioEnergy { get; }

        public GameObject CreateVivoxParticipantTap(string gameObjectName = "", bool silenceInChannelAudioMix = true)
            => throw new InvalidOperationException("No Vivox channel is joined.");

        public void DestroyVivoxParticipantTap() => throw new InvalidOperationException("No Vivox channel is joined.");
    }
}
