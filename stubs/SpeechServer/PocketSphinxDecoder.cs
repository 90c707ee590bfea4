// Part of the stand-in for the Selvelio speech service: one pocketsphinx decoder (Debian's libpocketsphinx3 and
// its en-us model), called through P/Invoke.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace Selvelio.SpeechServer;

internal sealed record RecognizedWord(string Word, double StartSeconds, double EndSeconds, double Confidence);

internal sealed class PocketSphinxDecoder : IDisposable
{
    private const string PocketSphinx = "libpocketsphinx.so.3";
    private const string SphinxBase = "libsphinxbase.so.3";
    private const double FramesPerSecond = 100;

    private readonly IntPtr _decoder;
    private readonly IntPtr _logMath;

    public PocketSphinxDecoder(string modelDirectory)
    {
        var arguments = new[]
        {
            "-hmm", Path.Combine(modelDirectory, "en-us"),
            "-lm", Path.Combine(modelDirectory, "en-us.lm.bin"),
            "-dict", Path.Combine(modelDirectory, "cmudict-en-us.dict"),
            "-logfn", "/dev/null"
        };
        var config = cmd_ln_parse_r(IntPtr.Zero, ps_args(), arguments.Length, arguments, 1);
        _decoder = config == IntPtr.Zero ? IntPtr.Zero : ps_init(config);
        if (_decoder == IntPtr.Zero)
        {
            throw new InvalidOperationException($"pocketsphinx could not load its model from {modelDirectory}.");
        }

        _logMath = ps_get_logmath(_decoder);
    }

    public bool InSpeech => ps_get_in_speech(_decoder) != 0;

    public string Hypothesis => Marshal.PtrToStringUTF8(ps_get_hyp(_decoder, out _)) ?? string.Empty;

    public void StartUtterance()
    {
        ps_start_utt(_decoder);
    }

    public void Process(ReadOnlySpan<byte> pcm16)
    {
        var samples = MemoryMarshal.Cast<byte, short>(pcm16).ToArray();
        ps_process_raw(_decoder, samples, (UIntPtr)samples.Length, 0, 0);
    }

    /// <summary>
    /// Ends the utterance and returns its words, leaving out silences, fillers and sentence marks.
    /// </summary>
    public List<RecognizedWord> EndUtterance()
    {
        ps_end_utt(_decoder);
        var words = new List<RecognizedWord>();
        for (var segment = ps_seg_iter(_decoder); segment != IntPtr.Zero; segment = ps_seg_next(segment))
        {
            var word = Marshal.PtrToStringUTF8(ps_seg_word(segment)) ?? string.Empty;
            if (word.Length == 0 || word[0] is '<' or '[' or '+')
            {
                continue;
            }

            var alternate = word.IndexOf('(');
            ps_seg_frames(segment, out var startFrame, out var endFrame);
            var confidence = logmath_exp(_logMath, ps_seg_prob(segment, out _, out _, out _));
            words.Add(new RecognizedWord(
                alternate > 0 ? word[..alternate] : word,
                startFrame / FramesPerSecond,
                (endFrame + 1) / FramesPerSecond,
                confidence));
        }

        return words;
    }

    public void Dispose()
    {
        ps_free(_decoder);
    }

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_args();

    [DllImport(SphinxBase)]
    private static extern IntPtr cmd_ln_parse_r(
        IntPtr inoutCommandLine,
        IntPtr definitions,
        int argc,
        [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPStr)] string[] argv,
        int strict);

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_init(IntPtr config);

    [DllImport(PocketSphinx)]
    private static extern int ps_start_utt(IntPtr decoder);

    [DllImport(PocketSphinx)]
    private static extern int ps_process_raw(IntPtr decoder, short[] data, UIntPtr sampleCount, int noSearch, int fullUtterance);

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_get_hyp(IntPtr decoder, out int bestScore);

    [DllImport(PocketSphinx)]
    private static extern byte ps_get_in_speech(IntPtr decoder);

    [DllImport(PocketSphinx)]
    private static extern int ps_end_utt(IntPtr decoder);

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_seg_iter(IntPtr decoder);

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_seg_next(IntPtr segment);

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_seg_word(IntPtr segment);

    [DllImport(PocketSphinx)]
    private static extern void ps_seg_frames(IntPtr segment, out int startFrame, out int endFrame);

    [DllImport(PocketSphinx)]
    private static extern int ps_seg_prob(IntPtr segment, out int acousticScore, out int languageScore, out int languageBackoff);

    [DllImport(PocketSphinx)]
    private static extern IntPtr ps_get_logmath(IntPtr decoder);

    [DllImport(SphinxBase)]
    private static extern double logmath_exp(IntPtr logMath, int logValue);

    [DllImport(PocketSphinx)]
    private static extern int ps_free(IntPtr decoder);
}
