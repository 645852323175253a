using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using UnityEngine;

namespace Recording
{
  // Keeps the ffmpeg feed and the PNG writes off the main thread: the readback
  // hands each frame in, and a background thread writes it out.
  public class FramePipe
  {
    /// <summary>
    /// Bounded at 64 frames, so Add blocks the main thread when the writer falls behind. At
    /// 1920x1080 that caps the queue near 531 MB (8,294,400 bytes a frame).
    /// </summary>
    readonly BlockingCollection<(int i, byte[] rgba)> _queue = new(64);
    readonly System.Threading.Thread _thread;
    readonly Process _ffmpeg;
    readonly Stream _in;
    readonly int _w, _h;
    readonly bool _pngs, _flip;
    readonly string _pngBase;
    public int Written { get; private set; }
    public string Error { get; private set; }

    public FramePipe(RecordJob job, string mp4, string pngBase, bool video,
      bool pngs)
    {
      _w = job.width;
      _h = job.height;
      _pngs = pngs;
      _flip = job.flip;
      _pngBase = pngBase;
      if (video)
      {
        // The frames are bottom-up, so vflip makes the video upright.
        string flip = job.flip ? "-vf vflip " : "";
        // Escaped quotes keep the output path one argument inside the quotes below.
        string output = mp4.Replace("\"", "\\\"");
        var psi = new ProcessStartInfo
        {
          FileName = job.ffmpeg,
          Arguments = $"-y -loglevel error -f rawvideo -pix_fmt rgba -s {_w}x{_h} " +
            $"-r {job.fps} -i - {flip}" +
            $"-c:v libx264 -preset medium -crf {job.crf} -pix_fmt yuv420p " +
            $"-movflags +faststart \"{output}\"",
          UseShellExecute = false,
          RedirectStandardInput = true,
          RedirectStandardError = false,
        };
        psi.CreateNoWindow = true;
        _ffmpeg = Process.Start(psi);
        // The base stream takes the raw bytes with no text encoding.
        _in = _ffmpeg.StandardInput.BaseStream;
      }

      _thread = new System.Threading.Thread(Run)
      {
        IsBackground = true,
        Name = "Record frames"
      };
      _thread.Start();
    }

    public void Add(int n, byte[] rgba) => _queue.Add((n, rgba));

    void Run()
    {
      try
      {
        foreach (var f in _queue.GetConsumingEnumerable())
        {
          // _in is null when video is off; then only PNGs are written.
          _in?.Write(f.rgba, 0, f.rgba.Length);
          if (_pngs)
          {
            // The raw frame is bottom-up, as the PNG encoder expects; without
            // the flip the frame is upright and is turned over first.
            var png = ImageConversion.EncodeArrayToPNG(
              _flip ? f.rgba : Flipped(f.rgba), UnityEngine.Experimental
                .Rendering.GraphicsFormat.R8G8B8A8_SRGB, (uint)_w, (uint)_h);
            File.WriteAllBytes(_pngBase + f.i.ToString("0000") + ".png", png);
          }
          // Counts every frame taken off the queue, whether or not a PNG was made.
          Written++;
        }
      }
      catch (Exception e)
      {
        Error = e.Message; // every later frame would die the same way
        // Later frames are taken off and dropped so Add never blocks.
        foreach (var _ in _queue.GetConsumingEnumerable()) { }
      }
    }

    byte[] Flipped(byte[] rgba)
    {
      int row = _w * 4;
      var up = new byte[rgba.Length];
      for (int y = 0; y < _h; y++)
      {
        // Row y goes to row h-1-y. With w 1920 a row is 7680 bytes, and at h 1080 row 0 lands at
        // row 1079.
        Buffer.BlockCopy(rgba, y * row, up, (_h - 1 - y) * row, row);
      }
      return up;
    }

    public void Finish()
    {
      // The consuming loop still drains the queued frames and then ends. Join comes before closing
      // stdin so no write follows the close.
      _queue.CompleteAdding();
      _thread.Join();
      if (_in != null)
      {
        // Closing stdin is the end of input. The wait is capped at 120 s.
        _in.Close();
        _ffmpeg.WaitForExit(120_000); // ffmpeg must see the end of the input
      }
    }
  }
}
