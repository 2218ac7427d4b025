using System.Text;

namespace PriveLio.Hardware.Scales;

// A scale talks ASCII, and TCP has no record boundary: one read may hold two frames or end in the middle
// of one. ScaleFrameBuffer accumulates the reads and hands back the completed frames, keeping whatever
// arrived after the terminator for the next read.
//
// Framing is one of two shapes and one buffer covers both:
//   • terminated — a frame ends with the terminator;
//   • framed — a frame starts with the start byte and ends with the terminator; bytes outside a frame are ignored.
// Only printable ASCII frames are handed back: a frame carrying a control byte is dropped and counted as
// Malformed. A frame that runs past the maximum length is counted as Dropped, and what follows is discarded
// up to the next terminator (or, for a framed scale, the next start byte).
public sealed class ScaleFrameBuffer (ScaleFraming framing)
{
    readonly List<byte> _buffer = new(framing.MaxLength + framing.End.Length);
    bool _inFrame = framing.Start is null;
    bool _resync;

    public int Dropped { get; private set; }
    public int Malformed { get; private set; }

    public IReadOnlyList<string> Append (ReadOnlySpan<byte> data)
    {
        var frames = new List<string>();
        foreach (var b in data)
        {
            if (framing.Start is { } start && b == start)
            {
                if (_inFrame && _buffer.Count > 0) Dropped++;
                _buffer.Clear();
                _inFrame = true;
                _resync = false;
                continue;
            }
            if (!_inFrame) continue;
            _buffer.Add(b);
            if (EndsWithTerminator())
            {
                var length = _buffer.Count - framing.End.Length;
                if (!_resync && length > 0) Emit(length, frames);
                _buffer.Clear();
                _resync = false;
                _inFrame = framing.Start is null;
                continue;
            }
            if (_buffer.Count <= framing.MaxLength + framing.End.Length) continue;
            if (!_resync) Dropped++;
            var candidate = _buffer.GetRange(_buffer.Count - (framing.End.Length - 1), framing.End.Length - 1);
            _buffer.Clear();
            _buffer.AddRange(candidate);
            _resync = true;
            if (framing.Start is not null)
            {
                _inFrame = false;
                _buffer.Clear();
            }
        }
        return frames;
    }

    bool EndsWithTerminator ()
    {
        var end = framing.End;
        if (_buffer.Count < end.Length) return false;
        for (var i = 0; i < end.Length; i++)
            if (_buffer[_buffer.Count - end.Length + i] != end[i]) return false;
        return true;
    }

    void Emit (int length, List<string> frames)
    {
        for (var i = 0; i < length; i++)
        {
            var b = _buffer[i];
            if (b is < 0x20 or > 0x7E)
            {
                Malformed++;
                return;
            }
        }
        frames.Add(Encoding.ASCII.GetString(_buffer.GetRange(0, length).ToArray()));
    }
}
