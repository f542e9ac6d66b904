/*
 * Reads a MIDI file into the editor's ChannelManager and writes the editor's channels back out as
 * a MIDI file. Loading has two steps in a fixed order: LoadTrack must check the header and copy
 * each track chunk into tracks, and only then can ParseTracks walk each chunk. While a chunk is
 * parsed, the cursor fields trackNum, trackPos and trackTimer are shared by ParseTrack, ParseCmd
 * and ReadVariableQuantity. Notes are held open in the per-channel dictionaries until a note-off
 * or a repeat note-on closes them. Only then are their tick times rescaled to 32 per quarter note
 * and handed to the editor's channel. Saving builds one event list from every channel's queued
 * notes, sorts it by tick, and writes it as a single track.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;

public class MIDIfile {

    /// <summary>
    /// Path used by both LoadTrack and SaveTrack; it must be set before either is called.
    /// </summary>
    public string filename = string.Empty;

    BinaryReader binReader;
    BinaryWriter binWriter;

    /// <summary>
    /// Taken from the header on load; it bounds how many track chunks are copied into tracks.
    /// </summary>
    private int numtracks = 1;
    /// <summary>
    /// Ticks per quarter note in the source file. PrepNote and EndNote divide by it to rescale
    /// times to 32 per quarter, so it stays at 32 until a header is read.
    /// </summary>
    private float division = 32f;

    /// <summary>
    /// LoadTrack compares the first eight bytes of the file against this array. SaveTrack writes
    /// the same eight bytes.
    /// </summary>
    private readonly byte[] HeaderID = { 0x4D, 0x54, 0x68, 0x64, 0x00, 0x00, 0x00, 0x06 };
    /// <summary>
    /// Marker that LoadTrack searches for before each track chunk and that SaveTrack writes before
    /// its single chunk.
    /// </summary>
    private readonly byte[] TrackID = { 0x4D, 0x54, 0x72, 0x6B };

    /// <summary>
    /// Raw body bytes of each track chunk, without the marker or length, in file order.
    /// </summary>
    private List<byte[]> tracks;
    private int trackNum;
    private int trackPos;
    private ChannelManager cManager;
    private int trackTimer;
    /// <summary>
    /// One dictionary per MIDI channel, holding notes that are still open, keyed by pitch. Start
    /// times stay in source ticks until the note is closed.
    /// </summary>
    private Dictionary<int, Note>[] channels;

    public MIDIfile(ChannelManager cM)
    {
        cManager = cM;

    }

    /// <summary>
    /// Returns false only when the header bytes do not match. If the stream ends while searching
    /// for a track marker, ReadByte throws; the file is closed either way.
    /// </summary>
    public bool LoadTrack(int num = 0)
    {
        using FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);
        binReader = new BinaryReader(fs);

        bool valid = true;
        for (int i = 0; i < HeaderID.Length; i++)
        {
            if (binReader.ReadByte() != HeaderID[i])
            {
                valid = false;
            }
        }
        if (valid)
        {
            byte[] rBuffer;
            rBuffer = binReader.ReadBytes(2);
            // The first two-byte read skips the format field. This one is the big-endian track
            // count, reversed into host order before conversion.
            rBuffer = binReader.ReadBytes(2);
            ConvertByteArray(rBuffer);
            numtracks = System.BitConverter.ToInt16(rBuffer, 0);
            rBuffer = binReader.ReadBytes(2);
            // If the high bit of the first division byte is set, only the second byte is used,
            // times 30. Otherwise both bytes form a big-endian tick count, e.g. 0x01 0xE0 gives
            // 480.
            if ((rBuffer[0] & 0x80) == 0x80)
            {
                division = (30 * rBuffer[1]);
                Debug.Log("DIVa:" + division.ToString("000"));
            }
            else
            {
                division = ((rBuffer[0] * 256) + rBuffer[1]);
                Debug.Log("DIV:" + division.ToString("000"));
            }
            tracks = new List<byte[]>();
            trackNum = 0;
            for (int i = 0; i < numtracks; i++)
            {
                bool found = false;
                while (!found)
                {
                    // Skips any bytes until the first marker byte, then checks the rest. A partial
                    // match restarts the search from the byte after the mismatch.
                    while (binReader.ReadByte() != TrackID[0])
                    {
                    }
                    bool isTrack = true;
                    for (int j = 1; (j < TrackID.Length) && isTrack; j++)
                    {
                        if (binReader.ReadByte() != TrackID[j])
                        {
                            isTrack = false;
                        }
                    }
                    if (isTrack)
                    {
                        found = true;
                    }
                }
                byte[] prBuffer = binReader.ReadBytes(4);
                ConvertByteArray(prBuffer);
                int trkLength = System.BitConverter.ToInt32(prBuffer, 0);
                long remaining = fs.Length - fs.Position;
                // The declared chunk length is clamped to between zero and the bytes left in the
                // stream, so ReadBytes cannot be asked for more than exists.
                if (trkLength < 0)
                {
                    trkLength = 0;
                }
                if (trkLength > remaining)
                {
                    trkLength = (int)remaining;
                }
                tracks.Add(binReader.ReadBytes(trkLength));
            }
            binReader.Close();
            return true;
        }
        else
        {
            binReader.Close();
            return false;

        }
    }
    
	/// <summary>
	/// Parses every loaded chunk in order; each call to ParseTrack resets the open-note
	/// dictionaries.
	/// </summary>
	public void ParseTracks()
    {
        for (int i = 0; i < tracks.Count; i++)
        {
            trackNum = i;
            ParseTrack();
        }
    }
    /// <summary>
    /// Stops three bytes before the end of the chunk or at an end-of-track meta event. Notes still
    /// open at that point are never added to the editor.
    /// </summary>
    private void ParseTrack()
    {
        trackPos = 0;
        trackTimer = 0;
        int lastStatus = 0;
        int lastChannel = 0;
        PrepVChannels();
        while(trackPos < tracks[trackNum].Length - 3)
        {
            // Each event begins with a delta time; trackTimer accumulates it into the absolute
            // tick used by note events.
            int[] varQ = ReadVariableQuantity(trackNum, trackPos);
            trackPos += varQ[0];
            trackTimer += varQ[1];
            lastStatus = tracks[trackNum][trackPos];
            trackPos++;
            if ((lastStatus & 0x80) == 0x80)
            {
                if ((lastStatus & 0xF0) == 0xF0)
                {
                    if (lastStatus == 0xFF)
                    {
                        int tev = tracks[trackNum][trackPos];
                        trackPos++;
                        if (tev == 0x2F)
                        {
                            break;
                        }
                        int[] varQm = ReadVariableQuantity(trackNum, trackPos);
                        trackPos += varQm[0];
                        // A tempo value in microseconds per quarter is turned into beats per
                        // minute, e.g. 500000 gives 60000000 / 500000 = 120.
                        if (tev == 0x51 && varQm[1] >= 3 && trackPos + 2 < tracks[trackNum].Length)
                        {
                            int microSQ = tracks[trackNum][trackPos] * 65536;
                            microSQ += tracks[trackNum][trackPos+1] * 256;
                            microSQ += tracks[trackNum][trackPos+2];
                            if (microSQ > 0)
                            {
                                ChannelManager.bpm = (60000000 / microSQ);
                            }
                        }
                        trackPos += varQm[1];
                    }
                    else if (lastStatus == 0xF0 || lastStatus == 0xF7)
                    {
                        // A SysEx event is skipped by the length that follows its status.
                        int[] varQm = ReadVariableQuantity(trackNum, trackPos);
                        trackPos += varQm[0] + varQm[1];
                    }
                } else
                {
                    ParseCmd(lastStatus);
                    // Only channel messages set lastChannel, so a later data byte with the high
                    // bit clear reuses this status as running status.
                    lastChannel = lastStatus;
                }
            } else
            {
                // The lastStatus byte here is already a data byte, so it is passed in as the first
                // data value.
                if ((lastChannel & 0xF0) != 0xF0)
                {
                    ParseCmd(lastChannel, lastStatus);
                }
            }
        }
        Debug.Log("PARSED:" + trackNum + " Timer:" + trackTimer);
        cManager.ChangeBPM(0);
        cManager.tick = 0;
        cManager.DirtyChannels();
    }

    /// <summary>
    /// Consumes one data byte for program change and channel pressure (status 0xC0 to 0xDF), and
    /// two for other channel messages. The second byte is read as str either way. Without a passed
    /// data byte (running status passes it), the first is read from the track.
    /// </summary>
    private void ParseCmd(int status, int data = -1)
    {
        int semi = data;
        if (data == -1)
        {
            semi = tracks[trackNum][trackPos] & 0x7F;
            trackPos++;
        }
        
        int str = tracks[trackNum][trackPos] & 0x7F;
        if ((status & 0xE0) != 0xC0)
        {
            trackPos++;
        }
        int ch = status & 0x0F;
        // On channel 9 the key is mapped to the editor's drum pitch before any note is opened or
        // closed.
        if (ch == 9)
        {
            semi = TranslatePercussion(semi);
        }

        if ((status & 0xF0) == 0x90)
        {//note on
            PrepNote(ch, semi, trackTimer, str);
        }
        if ((status & 0xF0) == 0x80)
        {//note off
            EndNote(ch, semi, trackTimer);
        }

        if ((status & 0xF0) == 0xC0)
        {//change instrument
            cManager.EnsureChannel(ch);
            int inum = 255;
            int inumlow = 0;
            int low = 255;
            // An instrument whose midinum equals the program number wins outright. Otherwise the
            // lowest midinum in the same band as the program is used (25–32, 33–40, 41–48, 57–64,
            // 65–72 or 73–80). For example, program 60 with instruments at 58 and 61 picks the one
            // at 58. If nothing matches, index 1 is used.
            for (int i = 0; i < cManager.instruments.Count; i++)
            {
                Instrument ei = cManager.instruments[i];
                if (semi > 72 && semi < 81 && ei.midinum > 72 && ei.midinum < 81 && low > ei.midinum)
                {
                    low = ei.midinum;
                    inumlow = i;
                }
                if (semi > 64 && semi < 73 && ei.midinum > 64 && ei.midinum < 73 && low > ei.midinum)
                {
                    low = ei.midinum;
                    inumlow = i;
                }
                if (semi > 56 && semi < 65 && ei.midinum > 56 && ei.midinum < 65 && low > ei.midinum)
                {
                    low = ei.midinum;
                    inumlow = i;
                }
                if (semi > 40 && semi < 49 && ei.midinum > 40 && ei.midinum < 49 && low > ei.midinum)
                {
                    low = ei.midinum;
                    inumlow = i;
                }
                if (semi > 32 && semi < 41 && ei.midinum > 32 && ei.midinum < 41 && low > ei.midinum)
                {
                    low = ei.midinum;
                    inumlow = i;
                }
                if (semi > 24 && semi < 33 && ei.midinum > 24 && ei.midinum < 33 && low > ei.midinum)
                {
                    low = ei.midinum;
                    inumlow = i;
                }
                if(semi == ei.midinum)
                {
                    inum = i;
                }
            }
            if(inum == 255)
            {
                if (low < 255)
                {
                    inum = inumlow;
                }
                else
                {
                    inum = 1;
                }
            }
            // EnsureChannel has already run for channel 9, but its instrument is never changed.
            if (ch != 9)
            {
                cManager.ChangeInstrument(ch, inum);
            }
        }
    }

    private void PrepVChannels()
    {
        channels = new Dictionary<int, Note>[16];
        for(int i = 0; i < 16; i++)
        {
            channels[i] = new Dictionary<int, Note>();
        }
    }

    /// <summary>
    /// A note-on for a key that is already open first closes that note at stime. With strength
    /// zero, no new note is opened, so it acts as a note-off. Notes are only opened or kept on
    /// channels that cManager already holds.
    /// </summary>
    private void PrepNote(int ch, int semitone, int stime, int str = 96)
    {
        if (channels[ch].ContainsKey(semitone))
        {
            // Duration and start are rescaled from source ticks to 32 per quarter. With division
            // 96, start 192 and stime 288, the duration becomes 32 and the start 64. A result of
            // zero is raised to 1.
            channels[ch][semitone].duration = Mathf.RoundToInt((stime - channels[ch][semitone].start) * 32f / division);
            if(channels[ch][semitone].duration == 0)
            {
                channels[ch][semitone].duration = 1;
            }
            channels[ch][semitone].start = Mathf.RoundToInt((channels[ch][semitone].start) * 32f / division);
            if (cManager.channels.ContainsKey(ch))
            {
                cManager.channels[ch].AddNote(channels[ch][semitone]);
                channels[ch].Remove(semitone);
            }
        }
        if (!(str <= 0))
        {//No Zero-Strength Notes!
            if (cManager.channels.ContainsKey(ch))
            {
                // The duration of 32 is a placeholder until EndNote or a later PrepNote on the
                // same key replaces it.
                channels[ch].Add((semitone), new Note(semitone, 32, stime, str));
            }
        }
    }
    
    private void EndNote(int ch, int semitone, int etime)
    {
        if (channels[ch].ContainsKey(semitone))
        {
            channels[ch][semitone].duration = Mathf.RoundToInt((etime - channels[ch][semitone].start) * 32f / division);
            if (channels[ch][semitone].duration == 0)
            {
                channels[ch][semitone].duration = 1;
            }
            channels[ch][semitone].start = Mathf.RoundToInt((channels[ch][semitone].start) * 32f / division);
            if (cManager.channels.ContainsKey(ch))
            {
                cManager.channels[ch].AddNote(channels[ch][semitone]);
                channels[ch].Remove(semitone);
            }
        }
    }

    /// <summary>
    /// Writes the header, a track count of one, a division of 0x20 (32), and then the chunk from
    /// BuildTrack. The chunk length is written as four big-endian bytes.
    /// </summary>
    public bool SaveTrack(int num = 0)
    {
        byte[] trackB = BuildTrack();
        FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
        binWriter = new BinaryWriter(fs);
	    for (int i = 0; i < HeaderID.Length; i++)
	    {
            binWriter.Write(HeaderID[i]);
	    }
        binWriter.Write((byte)0x00);
        binWriter.Write((byte)0x00);
        binWriter.Write((byte)0x00);
        binWriter.Write((byte)0x01);
        binWriter.Write((byte)0x00);
        binWriter.Write((byte)0x20);
        for (int i = 0; i < TrackID.Length; i++)
        {
            binWriter.Write(TrackID[i]);
        }
        int dByte = trackB.Length;
        binWriter.Write((byte)(dByte >> 24));
        binWriter.Write((byte)((dByte & 0xFF0000) / 65536));
        binWriter.Write((byte)((dByte & 0xFF00) / 256));
        binWriter.Write((byte)((dByte & 0xFF)));
        binWriter.Write(trackB);
        binWriter.Close();
        return true;
    }

    /// <summary>
    /// One note-on or note-off in editor ticks. CompareTo orders by ticks, and note-offs before
    /// note-ons on the same tick, so a note never opens before the one it follows has ended.
    /// </summary>
    public class mEvent: System.IComparable<mEvent>
    {
        public int ticks;
        public int cmd;
        public int chann;
        public int value = 60;
        public int value2 = 96;

        public mEvent(int t, int c, int ch, int v, int v2 = 96)
        {
            ticks = t;
            cmd = c;
            chann = ch;
            value = v;
            value2 = v2;
        }

        public int CompareTo(mEvent other)
        {
            return ticks != other.ticks ? ticks.CompareTo(other.ticks) : cmd.CompareTo(other.cmd);
        }
    }

    /// <summary>
    /// Each note becomes a note-on at its start and a note-off at start plus duration. Before the
    /// sorted events come a program change per channel and one tempo event, all at delta zero.
    /// Every event writes its full status byte, with no running status.
    /// </summary>
    private byte[] BuildTrack()
    {
        List<mEvent> events = new List<mEvent>();
        foreach (KeyValuePair<int,Channel> ch in cManager.channels)
        {
            Channel c = ch.Value;
            foreach(Note n in c.queuedNotes)
            {
                int midinum = n.semitone;
                if(c.number == 9)
                {
                    midinum = TranslatePercussion(n.semitone, true);
                }
                events.Add(new mEvent(n.start, 0x90, c.number, midinum, n.strength));
                events.Add(new mEvent(n.start + n.duration, 0x80, c.number, midinum, 96));
            }
        }
        events.Sort();
        int lastmidi = 0;
        List<byte> trackB = new List<byte>();
        foreach (KeyValuePair<int, Channel> ch in cManager.channels)
        {
            Channel c = ch.Value;
            trackB.Add(0x00);
            trackB.Add((byte)(0xC0 | c.number));
            trackB.Add((byte)c.instrument.midinum);
        }
        // Beats per minute are turned back into microseconds per quarter, e.g. 120 gives 500000,
        // and written as three big-endian bytes.
        int microSQ = 60000000 / ChannelManager.bpm;
        trackB.Add(0x00);
        trackB.Add(0xFF);
        trackB.Add(0x51);
        trackB.Add(0x03);
        trackB.Add((byte)((microSQ & 0xFF0000) / 65536));
        trackB.Add((byte)((microSQ & 0xFF00) / 256));
        trackB.Add((byte)((microSQ & 0xFF)));
        foreach (mEvent e in events)
        {
            // The delta is taken from the previous event's tick, so sorting must come first or the
            // deltas would go negative.
            int diff = e.ticks - lastmidi;
            trackB.AddRange(GetVariableQuantity(diff));
            trackB.Add((byte)(e.cmd | e.chann));
            trackB.Add((byte)e.value);
            trackB.Add((byte)e.value2);
            lastmidi = e.ticks;
        }
        // The track ends with an end-of-track meta event at delta zero.
        trackB.Add(0x00);
        trackB.Add(0xFF);
        trackB.Add(0x2F);
        trackB.Add(0x00);
        return trackB.ToArray();
    }


    /// <summary>
    /// When w is true, maps editor drum pitches to MIDI percussion keys, with 42 for any other
    /// pitch. When w is false, it maps keys to editor pitches: keys below 37 give 65, and any
    /// unlisted key gives 77.
    /// </summary>
    private int TranslatePercussion(int semi, bool w = false)
    {
        int r = 42;
        if (w)
        {
            if (semi == 65)
            {
                r = 36;
            }
            if (semi == 72)
            {
                r = 38;
            }
            if (semi == 78)
            {
                r = 46;
            }
            if (semi == 71)
            {
                r = 50;
            }
            if (semi == 68)
            {
                r = 48;
            }
            if (semi == 66)
            {
                r = 47;
            }
            if (semi == 63)
            {
                r = 45;
            }
            if (semi == 81)
            {
                r = 49;
            }
            if (semi == 79)
            {
                r = 51;
            }
        } else
        {
            r = 77;
            if (semi < 37)
            {
                r = 65;
            }
            if (semi == 38)
            {
                r = 72;
            }
            if (semi == 40)
            {
                r = 72;
            }
            if (semi == 46)
            {
                r = 78;
            }
            if (semi == 50)
            {
                r = 71;
            }
            if (semi == 48)
            {
                r = 68;
            }
            if (semi == 47)
            {
                r = 66;
            }
            if (semi == 45)
            {
                r = 63;
            }
            if (semi == 49)
            {
                r = 81;
            }
            if (semi == 51)
            {
                r = 79;
            }
        }
        return r;
    }


    /// <summary>
    /// Encodes a delta time seven bits a byte, the highest first, with the top bit set on all but
    /// the last. For example, 200 becomes 0x81 then 0x48.
    /// </summary>
    private byte[] GetVariableQuantity(int val)
    {
        List<byte> vq = new List<byte>();
        vq.Add((byte)(val & 0x7F));
        while ((val >>= 7) > 0)
        {
            vq.Insert(0, (byte)((val & 0x7F) | 128));
        }
        return vq.ToArray();
    }

    /// <summary>
    /// Returns the number of bytes consumed and the decoded value. It reads at most four bytes and
    /// stops at the end of the chunk. For example, 0x81 0x00 gives 2 bytes and a value of 128.
    /// </summary>
    private int[] ReadVariableQuantity(int track, int pos)
    {
        bool found = false;
        int[] var = { 0, 0 };
        while (!found && var[0] < 4 && pos + var[0] < tracks[track].Length)
        {
            byte cb = tracks[track][pos + var[0]];
            var[0]++;
            if((cb & 0x80) == 0x80)
            {
                cb = (byte)(cb & 0x7F);
            } else
            {
                found = true;
            }
            var[1] = var[1] << 7;
            var[1] = var[1] | cb;
        }
        return var;
    }
    
    /// <summary>
    /// Reverses the array in place on little-endian machines, so big-endian file fields can be
    /// passed to BitConverter.
    /// </summary>
    private void ConvertByteArray(byte[] array)
    {
        if (System.BitConverter.IsLittleEndian)
        {
            System.Array.Reverse(array);
        }
    }
}
