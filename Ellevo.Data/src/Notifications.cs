/*
 * Settings for how an alert notifies: whether it is enabled, how often it fires, the message, the
 * sound, whether a popup shows and whether text-to-speech is used. The values are assigned in the
 * constructor. Equality and hashing both cover all six.
 */
namespace Ellevo.Data
{
    public class Notifications
    {
        public Notifications(bool enabled, AlertFrequency frequency, string message, Sounds sound, bool showPopup, bool textToSpeech)
        {
            Enabled = enabled;
            Frequency = frequency;
            Message = message;
            Sound = sound;
            ShowPopup = showPopup;
            TextToSpeech = textToSpeech;
        }
        public bool Enabled { get; private set; }
        public AlertFrequency Frequency { get; private set; }
        public string Message { get; private set; }
        public Sounds Sound { get; private set; }
        public bool ShowPopup { get; private set; }
        public bool TextToSpeech { get; private set; }

        public override bool Equals(object? obj) => Equals(obj as Notifications);

        public bool Equals(Notifications? other)
            => other != null
            && (Enabled, Frequency, Message, Sound, ShowPopup, TextToSpeech)
            == (other.Enabled, other.Frequency, other.Message, other.Sound, other.ShowPopup, other.TextToSpeech);

        public override int GetHashCode()
            => QuadeRex.HashCodeUtils.Combine(Enabled, Frequency, Message, Sound, ShowPopup, TextToSpeech);
    }
}
