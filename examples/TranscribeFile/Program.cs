// Example: transcribes a PCM16 mono 16 kHz WAV file through the Selvelio WebSocket SDK.
// Usage: TranscribeFile <file.wav> [model]; settings SELVELIO_BASE_URL and SELVELIO_API_KEY.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Selvelio.WebSocket.Sdk;

// Reads the sample bytes of a WAV file's data chunk and builds a streaming client from two
// environment variables. It prints the available models and opens a session on the model named in
// the arguments, or else on the first one listed. Audio is sent in fixed-size frames while a
// concurrent reader prints partial, final, error and completion messages. After the last frame the
// program calls CompleteAsync and waits for the reader before returning 0. A streaming exception
// prints its message, plus the response body for REST failures, and returns 1.
const int FrameBytes = 3200; // 100 ms of audio, well under SelvelioStreamingSession.MaxAudioFrameBytes

if (args.Length == 0)
{
    Console.Error.WriteLine("Usage: TranscribeFile <file.wav> [model]");
    return 2;
}

var audio = ReadWavData(args[0]);
var baseUrl = Environment.GetEnvironmentVariable("SELVELIO_BASE_URL");
try
{
    using var client = new SelvelioStreamingClient(new SelvelioStreamingClientOptions
    {
        BaseUrl = baseUrl is null ? null : new Uri(baseUrl),
        ApiKey = Environment.GetEnvironmentVariable("SELVELIO_API_KEY")
    });

    var models = await client.ListStreamingModelsAsync();
    foreach (var model in models)
    {
        Console.WriteLine($"model {model.Id}: {string.Join(", ", model.Capabilities.Languages)}");
    }

    // With no second argument and an empty model list, modelId is null.
    var modelId = args.Length > 1 ? args[1] : models.FirstOrDefault()?.Id;
    await using var session = await client.StartSessionAsync(new StreamingSessionOptions { Model = modelId, Language = "en" });
    Console.WriteLine($"session {session.SessionInfo!.SessionId} on {session.SessionInfo.ResolvedModel}");

    // The reader starts before any audio is sent so messages are printed while frames are still
    // going out. Awaiting it after CompleteAsync lets the last messages print before exit.
    var reading = PrintMessagesAsync(session);
    for (var offset = 0; offset < audio.Length; offset += FrameBytes)
    {
        // The last frame is shorter when the length is not a multiple of FrameBytes; for example,
        // 7000 bytes are sent as 3200, 3200 and 600.
        await session.SendAudioAsync(audio.AsMemory(offset, Math.Min(FrameBytes, audio.Length - offset)));
    }

    await session.CompleteAsync();
    await reading;
    return 0;
}
catch (SelvelioStreamingException exception)
{
    Console.Error.WriteLine(exception is SelvelioStreamingRestException rest
        ? $"{rest.Message} {rest.ResponseBody}"
        : exception.Message);
    return 1;
}

static async Task PrintMessagesAsync(SelvelioStreamingSession session)
{
    // The loop ends when the Messages channel completes, and message types not matched below are
    // ignored.
    await foreach (var message in session.Messages.ReadAllAsync())
    {
        switch (message)
        {
            case PartialResultMessage partial:
                Console.WriteLine($"partial: {partial.Transcript}");
                break;
            case FinalResultMessage final:
                Console.WriteLine($"final #{final.SegmentIndex} ({final.Confidence:0.00}): {final.Transcript}");
                foreach (var word in final.Words)
                {
                    Console.WriteLine($"  {word.Word} {word.StartSeconds:0.00}-{word.EndSeconds:0.00}s ({word.Confidence:0.00})");
                }
                break;
            case ErrorMessage error:
                Console.WriteLine($"error {error.Code}: {error.Message}");
                break;
            case SessionCompletedMessage completed:
                Console.WriteLine($"completed: {completed.TotalSegments} segments, {completed.TotalWords} words");
                break;
        }
    }
}

// Returns the samples of the WAV file's "data" chunk.
static byte[] ReadWavData(string path)
{
    var wav = File.ReadAllBytes(path);
    // Chunks begin after the 12-byte RIFF header. Each chunk has a 4-byte ID and a 4-byte size, so
    // the next chunk starts 8 plus that size bytes further on.
    for (var offset = 12; offset + 8 <= wav.Length; offset += 8 + BitConverter.ToInt32(wav, offset + 4))
    {
        if (Encoding.ASCII.GetString(wav, offset, 4) == "data")
        {
            // The end is clamped to the file length, so a declared size larger than the file
            // yields only the bytes present.
            return wav[(offset + 8)..Math.Min(wav.Length, offset + 8 + BitConverter.ToInt32(wav, offset + 4))];
        }
    }

    throw new InvalidDataException($"{path} has no WAV data chunk.");
}
