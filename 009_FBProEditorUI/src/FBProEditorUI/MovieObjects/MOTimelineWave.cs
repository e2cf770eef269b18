/*
 * This turns an audio object's wave samples into a frozen PathGeometry of vertical peak lines for
 * a timeline, published through a change-notifying Geometry property. SetWave subscribes to the
 * audio object's wave generator and stores the sample range and frequency. Geometry is rebuilt
 * only when WaveUpdated fires. The last start, frequency, wave and geometry are cached, so an
 * identical update reuses the previous geometry.
 */
using PrideVex;
using FBEditorWrappersAndHelpers;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FBProEditorUI.MovieObjects
{
    public class MOTimelineWave : BBModelBase
    {
        long waveSampleStart, waveSampleEnd;
        double freq;
        MovieObjectAudio moAudio;
        PathGeometry _geom;
        public PathGeometry Geometry { get { return _geom; } set { SetProperty(ref _geom, value); } }

        public void SetWave(MovieObjectAudio obj, long waveSampleStart, long waveSampleEnd, double freq)
        {
            // The event is resubscribed only when the audio object changes; Reset unsubscribes the
            // old one and clears Geometry first.
            if (moAudio != obj)
            {
                Reset();
                moAudio = obj;
                moAudio.WaveGenerator.WaveUpdated += WaveUpdated;
            }
            this.waveSampleStart = waveSampleStart;
            this.waveSampleEnd = waveSampleEnd;
            this.freq = freq;
        }

        public void Reset()
        {
            if (moAudio != null)
            {
                moAudio.WaveGenerator.WaveUpdated -= WaveUpdated;
            }
            moAudio = null;
            Geometry = null;
        }

        long lastWaveSampleStart;
        double lastFreq;
        sbyte[] lastWave;
        PathGeometry lastGeom;

        void WaveUpdated()
        {
            try
            {
                PathGeometry geom = null;
                // For a missing or deleted object, or one without a segment, geom stays null, so
                // Geometry is cleared and the cache is left untouched.
                if (moAudio != null && !moAudio.IsDeleted && moAudio.segment != null)
                {
                    var wave = moAudio.GetWave(waveSampleStart, waveSampleEnd - waveSampleStart, freq);
                    if (wave?.Length > 0)
                    {
                        // Range end is not compared directly; equal wave length and contents stand
                        // in for it, with frequency compared within a tolerance of 1e-6.
                        if (lastWaveSampleStart == waveSampleStart &&
                            Math.Abs(lastFreq - freq) < .000001 &&
                            lastWave?.Length == wave?.Length && lastWave.SequenceEqual(wave))
                        {
                            geom = lastGeom;
                        }
                        else
                        {
                            geom = new PathGeometry();

                            const int step = 2; //peak every 2 samples
                            for (int i = 0; i < wave.Length; i += step)
                            {
                                // A sample of -40 draws a line at x=i from y=88 down to y=128, so
                                // louder samples give taller lines.
                                int val = 128 - Math.Abs((int)wave[i]);
                                var seg = new LineSegment(new Point(i, 128), true);
                                geom.Figures.Add(new PathFigure(new Point(i, val), new[] { seg }, false));
                            }
                            // Freezing makes the geometry read-only, so it can be reused from the
                            // cache and handed across threads.
                            geom.Freeze();
                        }
                    }
                    lastWaveSampleStart = waveSampleStart;
                    lastFreq = freq;
                    lastWave = wave;
                    lastGeom = geom;
                }
                Geometry = geom;
            }
            catch (Exception)
            { }
        }
    }
}
