/*
 * Turns the text box contents, a line-based timing language, into a list of timed MIDI messages,
 * and then either plays that list live or writes it to Standard MIDI Files. ParseDsl is the shared
 * front end: it reads each line, converts measure:beat:tick positions into absolute ticks, and may
 * recurse into other text files. Ctrl+Enter hands the list to SendMidi on a worker thread, which
 * waits on a stopwatch and sends raw messages to output devices matched by product name. Ctrl+M
 * groups the same list by port and exports one .mid file per port, while Ctrl+L and Ctrl+S load
 * and save the text.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;
using NAudio.Midi;

namespace DrasaRio
{
    public partial class MainWindow : Window
    {
        List<string> orders;

        /// <summary>
        /// Fills the editor with one line per MIDI output device, each prefixed with "comment" so
        /// ParseDsl skips them if the text is played as is; playback later matches ports by product
        /// name, not by the index printed here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            StringBuilder sb = new StringBuilder();
            int deviceCount = MidiOut.NumberOfDevices;
            for (int i = 0; i < deviceCount; i++)
            {
                var caps = MidiOut.DeviceInfo(i);
                sb.AppendLine($"comment {i}: {caps.ProductName}");
            }
            MainTextBox.Text = sb.ToString();
            orders = new List<string>();
        }

        /// <summary>
        /// Only the left Ctrl key counts as the modifier. Parsing runs on the UI thread, so a parse
        /// error such as a bad number or a missing token is thrown before Task.Run starts; errors
        /// inside SendMidi come back through the await, and both land in the same catch.
        /// </summary>
        private async void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.Enter)
            {
                // ▶ 再生（UIスレッドを止めないよう別スレッドで送信）
                try
                {
                    var messages = ParseDsl(MainTextBox.Text);
                    await Task.Run(() => SendMidi(messages));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("MIDI送信中にエラー: " + ex.Message);
                }
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.L)
            {
                // 📂 ファイル読込
                MenuLoad_Click();
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.S)
            {
                // 💾 ファイル保存
                MenuSave_Click();
            }
            else if (Keyboard.IsKeyDown(Key.LeftCtrl) && e.Key == Key.M)
            {
                // 🎵 MIDI出力
                MenuMidi_Click();
            }
        }

        // MIDIイベント: (tick, port, status, data1, data2)
        private List<(long tick, string port, int status, int data1, int data2)> ParseDsl(string text, long baseTick=0)
        {
            // Each tuple holds an absolute tick, a port name and the three MIDI bytes. ppqn,
            // timesigUnits and transposition are locals, so each recursive call for an included
            // file starts again at 480, 4 and 0 rather than inheriting the caller's settings.
            var events = new List<(long, string, int, int, int)>();
            int ppqn = 480;          // 基本解像度（分解能）
            int timesigUnits = 4;    // 分子
            int transposition = 0;   // voice構文用の調補正
            
            foreach (var line in text.Split('\n'))
            {
                // Trim also drops the '\r' left behind when CRLF text is split on '\n'.
                var l = line.Trim();
                if (string.IsNullOrEmpty(l) || l.StartsWith("comment")) continue;

                var tokens = l.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length == 0) continue;

                if (tokens[0] == "tempo")
                {
                    int bpm = int.Parse(tokens[1]);
                    // 現状不使用
                }
                else if (tokens[0] == "ppqn")
                {
                    // A new ppqn only affects position lines that come after it in the same text.
                    ppqn = int.Parse(tokens[1]);
                }
                else if (tokens[0] == "portname")
                {
                    // 現状無視（プログラム側からポート名を指定しているため）
                }
                else if (tokens[0] == "transposition")
                {
                    // 移調量を保持
                    transposition = int.Parse(tokens[1]);
                }
                else if (tokens[0] == "voice")
                {
                    // 現状無視
                }
                else if (tokens[0] == "end")
                {
                    // 現状無視
                }
                else if (tokens[0] == "file")
                {
                    string filePath = tokens[1];
                    // A missing file is skipped without notice; the included events keep this
                    // call's baseTick, so their positions share the current text's origin.
                    if (File.Exists(filePath))
                    {
                        string fileContent = File.ReadAllText(filePath);
                        // baseTickも渡して再帰的にParse
                        var fileEvents = ParseDsl(fileContent, baseTick);
                        events.AddRange(fileEvents);
                    }
                }
                else if (tokens[0].Contains(":"))
                {
                    var t = tokens[0].Split(':');
                    // Only a three-part time token is accepted; any other token containing a colon
                    // is skipped.
                    if (t.Length != 3) continue;
                    int measure = int.Parse(t[0]);
                    int beat = int.Parse(t[1]);
                    int tick = int.Parse(t[2]);
                    // Example with ppqn 480 and four beats per measure: 2:1:120 gives 2*4*480 +
                    // 1*480 + 120 = 4440 ticks after baseTick. Measures and beats count from 0, so
                    // 0:0:0 is the origin.
                    long tickPos = baseTick + measure * timesigUnits * ppqn + beat * ppqn + tick;

                    if (tokens[1] == "file")
                    {
                        string filePath = tokens[2];
                        if (File.Exists(filePath))
                        {
                            string fileContent = File.ReadAllText(filePath);
                            // A timed include shifts every position in the other file by tickPos,
                            // so that file's 0:0:0 lands at this position.
                            var fileEvents = ParseDsl(fileContent, tickPos);
                            events.AddRange(fileEvents);
                        }
                    }
                    else if (tokens[1] == "on")
                    {
                        string port = tokens[2];
                        // The status byte is written in hex, for example 90; the low nibble is the
                        // channel and the high nibble is kept from the text.
                        int status = Convert.ToInt32(tokens[3], 16);
                        int ch = (status & 0x0F);
                        // Transposition is added before clamping, so pitch 120 with transposition
                        // 12 becomes 127 instead of leaving the 0 to 127 range.
                        int pitch = int.Parse(tokens[4])+transposition;
                        pitch=Math.Clamp(pitch,0,127);
                        int dur = int.Parse(tokens[5]);
                        // Velocity is always 100. The matching note-off uses status 0x80 on the
                        // same channel, dur ticks later: status 91, pitch 60 and dur 240 at tick 0
                        // yield 0x91 at tick 0 and 0x81 at tick 240.
                        events.Add((tickPos, port, ((status & 0xF0) | ch), pitch, 100));
                        events.Add((tickPos + dur, port, (0x80 | ch), pitch, 0));
                    }
                    else if (tokens[1] == "cc")
                    {
                        string port = tokens[2];
                        int status = Convert.ToInt32(tokens[3], 16);
                        int ch = (status & 0x0F);
                        int cc = int.Parse(tokens[4]);
                        int val = int.Parse(tokens[5]);
                        // The status comes from the text and is not forced to 0xB0, so this form
                        // stores any two-data-byte message with its numbers as given.
                        events.Add((tickPos, port, ((status & 0xF0) | ch), cc, val));
                    }
                    else if (tokens[1] == "auto")
                    {
                        string port = tokens[2];
                        int status = Convert.ToInt32(tokens[3], 16);
                        int ch = (status & 0x0F);
                        int cc = int.Parse(tokens[4]);
                        int val = int.Parse(tokens[5]);
                        int dur = int.Parse(tokens[6]);
                        // Only one message is produced, placed dur ticks after the position; no
                        // intermediate values are generated.
                        events.Add((tickPos+dur, port, ((status & 0xF0) | ch), cc, val));
                    }
                }
            }
            return events;
        }

        private void SendMidi(List<(long tick, string port, int status, int data1, int data2)> events)
        {
            // Returns without any message box when there is nothing to send or when no output
            // device exists.
            if (events.Count == 0 || MidiOut.NumberOfDevices == 0) return;

            int tempoUsPerQuarter = 500000; // 120BPM = 500000us/quarter
            int ppqn = 480;
            // Timing is fixed at 120 BPM and 480 ticks per quarter, regardless of the text: 500000
            // / 1000 / 480 gives about 1.042 ms per tick, so tick 4440 is sent at about 4625 ms.
            double msPerTick = tempoUsPerQuarter / 1000.0 / ppqn;
            var sw = Stopwatch.StartNew();

            // ポート名からIndex取得（定義無効な時のスキップ付き）
            var midiOutByPort = new Dictionary<string, MidiOut>(StringComparer.OrdinalIgnoreCase);

            try
            {
                // OrderBy is a stable sort, so events on the same tick go out in parse order.
                foreach (var e in events.OrderBy(e => e.tick))
                {
                    // Opened devices are cached per port name and compared case-insensitively. An
                    // unmatched port is never cached, so the device search repeats for each of its
                    // events and each one is skipped.
                    if (!midiOutByPort.TryGetValue(e.port, out var midiOut))
                    {
                        int index = -1;
                        for (int i = 0; i < MidiOut.NumberOfDevices; i++)
                        {
                            if (MidiOut.DeviceInfo(i).ProductName.Equals(e.port, StringComparison.OrdinalIgnoreCase))
                            {
                                index = i; break;
                            }
                        }
                        if (index < 0) continue; // 未知ポートはスキップ
                        midiOut = new MidiOut(index);
                        midiOutByPort[e.port] = midiOut;
                    }

                    // tickをミリ秒単位で計算し、待つ
                    double targetMs = e.tick * msPerTick;
                    // Targets are measured from when the stopwatch started, so a late send does
                    // not delay later events; the 1 ms sleeps keep the loop from spinning.
                    while (sw.Elapsed.TotalMilliseconds < targetMs)
                    {
                        Thread.Sleep(1);
                    }
                    // MIDIメッセージ送信（int型のraw MIDI）
                    int raw = e.status | (e.data1 << 8) | (e.data2 << 16);
                    midiOut.Send(raw);
                }
            }
            finally
            {
                // Devices are closed even when a send throws, and that exception then reaches the
                // await in Window_KeyDown.
                foreach (var midiOut in midiOutByPort.Values)
                    midiOut.Dispose();
            }
            MessageBox.Show("MIDI送信完了");
        }

        private void MenuSave_Click()
        {
            var dlg = new SaveFileDialog();
            dlg.Filter = "Text Files|*.txt";

            if (dlg.ShowDialog() == true)
            {
                // Writes the text box verbatim, replacing any existing file.
                File.WriteAllText(dlg.FileName, MainTextBox.Text);
            }
        }

        private void MenuLoad_Click()
        {
            var dlg = new OpenFileDialog();
            dlg.Filter = "Text Files|*.txt";

            if (dlg.ShowDialog() == true)
            {
                // Replaces the whole editor contents; nothing is parsed until the next Ctrl+Enter
                // or Ctrl+M.
                MainTextBox.Text = File.ReadAllText(dlg.FileName);
            }
        }

        private void MenuMidi_Click()
        {
            try
            {
                // 入力テキストをパース
                var events = ParseDsl(MainTextBox.Text);
                if (events.Count == 0)
                {
                    MessageBox.Show("MIDIイベントがありません");
                    return;
                }
                int ppqn = 480;
                int tempoUsPerQuarter = 500000;

                // ポート名ごとにグループ化
                var groups = events.GroupBy(e => e.port);

                foreach (var group in groups)
                {
                    string fileName = group.Key + ".mid";
                    // A type 1 collection with the same 480 ppqn that playback uses; all events,
                    // the tempo included, go to track 0.
                    var midiEvents = new MidiEventCollection(1, ppqn);

                    // テンポイベントをトラック0に追加（推奨）
                    var tempoEvent = new TempoEvent(tempoUsPerQuarter, 0);
                    midiEvents.AddEvent(tempoEvent, 0);

                    foreach (var e in group.OrderBy(e => e.tick))
                    {
                        MidiEvent midiEvent;
                        // A note-on with velocity 0 is treated as a note-off, following the MIDI
                        // convention. NAudio channels run from 1 to 16, hence the +1 on the low
                        // nibble.
                        if ((e.status & 0xF0) == 0x90 && e.data2 > 0)
                        {
                            // The duration is 0 because the separate note-off event produced by
                            // ParseDsl ends the note.
                            midiEvent = new NoteOnEvent(e.tick, (e.status & 0x0F) + 1, e.data1, e.data2, 0);
                        }
                        else if ((e.status & 0xF0) == 0x80 || ((e.status & 0xF0) == 0x90 && e.data2 == 0))
                        {
                            midiEvent = new NoteEvent(e.tick, (e.status & 0x0F) + 1, MidiCommandCode.NoteOff, e.data1, e.data2);
                        }
                        else if ((e.status & 0xF0) == 0xB0)
                        {
                            // Control Change
                            midiEvent = new ControlChangeEvent(e.tick, (e.status & 0x0F) + 1, (MidiController)e.data1, e.data2);
                        }
                        else if ((e.status & 0xF0) == 0xC0)
                        {
                            // Program Change
                            midiEvent = new PatchChangeEvent(e.tick, (e.status & 0x0F) + 1, e.data1);
                        }
                        else if ((e.status & 0xF0) == 0xE0)
                        {
                            // Pitch Wheel（14bit値を再構成）
                            int value = (e.data2 << 7) | e.data1;
                            // Example: data1 0 and data2 64 give 64 << 7 = 8192, the centre
                            // position.
                            midiEvent = new PitchWheelChangeEvent(e.tick, (e.status & 0x0F) + 1, value);
                        }
                        else
                        {
                            // その他のメッセージはメタイベントに変換
                            // ここでは単純なMetaEvent(SequenceTrackName, 0x03)で代用
                            midiEvent = new MetaEvent(MetaEventType.SequenceTrackName, 0, e.tick);
                        }
                        // The group was sorted by tick above, so events are added in time order.
                        midiEvents.AddEvent(midiEvent, 0);
                    }

                    // An exception on one port ends the loop at the catch below, so files already
                    // written for earlier ports remain.
                    MidiFile.Export(fileName, midiEvents);
                }

                MessageBox.Show("MIDIファイルをポート名ごとに出力しました");
            }
            catch (Exception ex)
            {
                MessageBox.Show("MIDI出力中にエラー: " + ex.Message);
            }
        }
    }
}
