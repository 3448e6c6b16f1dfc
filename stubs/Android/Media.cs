// Stand-in for Android.Media (Mono.Android): an AudioTrack that keeps what it is given to play, so
// the host can save the sound played so far.
namespace Android.Media
{
	public enum Stream { Music = 3 }
	public enum ChannelConfiguration { Mono = 2 }
	public enum Encoding { Pcm8bit = 3 }
	public enum AudioTrackMode { Static = 0 }
	public enum PlayState { Stopped = 1, Paused = 2, Playing = 3 }

	public class AudioTrack
	{
		readonly byte[] buffer;
		int written;

		public AudioTrack(Stream streamType, int sampleRateInHz, ChannelConfiguration channelConfig,
			Encoding audioFormat, int bufferSizeInBytes, AudioTrackMode mode)
		{
			buffer = new byte[bufferSizeInBytes];
			StandIn.Phone.SampleRate = sampleRateInHz;
		}

		public PlayState PlayState { get; private set; } = PlayState.Stopped;

		public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
		{
			written = System.Math.Min(sizeInBytes, buffer.Length);
			System.Array.Copy(audioData, offsetInBytes, buffer, 0, written);
			return written;
		}

		public int ReloadStaticData() { return 0; }

		/// <summary>A static track plays its buffer once from the start.</summary>
		public void Play()
		{
			PlayState = PlayState.Playing;
			StandIn.Phone.Played(buffer, written);
		}

		public void Stop() { PlayState = PlayState.Stopped; }
	}
}
