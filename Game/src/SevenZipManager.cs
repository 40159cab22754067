/*
 * Queues 7z extraction requests and runs them one at a time from Update. A request either extracts
 * every entry to a target folder, or pulls the archive's first entry back as bytes through a
 * temporary file. Unzip only enqueues. An Update call starts a queued command through _Unzip only
 * when none is in flight, and _Unzip decompresses and records the entry names, or null on failure.
 * Later Update calls poll the shared _unzipProgress counter until it equals the entry count. They
 * then check the files on disk, report through cb2 (folder mode) or cb (bytes mode), and clear
 * _currentUnzip so the next command can start.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Events;

public class SevenZipManager : MonoBehaviourEx
{
    private List<UnzipCommand> _unzipCommands = new List<UnzipCommand>();
    private UnzipCommand _currentUnzip = null;
    /// <summary>
    /// Passed to doDecompress7zip as an array; Update treats element 0 as the number of entries
    /// extracted so far for _currentUnzip.
    /// </summary>
    private int[] _unzipProgress = new int[]{ 0 }; // for 7zip
    private static SevenZipManager _instance;
    public static SevenZipManager Instance { get { return _instance; } }

    /// <summary>
    /// Keeps the first instance alive across scene loads and destroys any later duplicate before it
    /// touches the counter.
    /// </summary>
    void Awake()
    {
        if (_instance == null)
        {
            _instance = this;
            DontDestroyOnLoad(this.gameObject);
        }
        else if (_instance != this)
        {
            Destroy(this.gameObject);
            return;
        }
        _unzipProgress[0] = 0;
    }

    /// <summary>
    /// Folder mode: every entry goes to 'to', and cb receives true only if all of them exist on
    /// disk afterwards.
    /// </summary>
    public void Unzip(byte[] bytes, string to, UnityAction<bool> cb)
    {
        UnzipCommand uc = new UnzipCommand()
            {
                bytes = bytes,
                toPath = to,
                unzipFully = true,
                cb2 = cb
            };
        _unzipCommands.Add(uc);        
    }

    /// <summary>
    /// Bytes mode: only the archive's first entry is extracted, and cb receives its contents or
    /// null.
    /// </summary>
    public void Unzip(byte[] bytes, UnityAction<byte[]> cb)
    {
        UnzipCommand uc = new UnzipCommand()
            {
                bytes = bytes,
                cb = cb
            };
        _unzipCommands.Add(uc);
    }

    /// <summary>
    /// Runs synchronously inside Update; a null zipEntries is the failure signal that Update reacts
    /// to on its next call.
    /// </summary>
    private void _Unzip(UnzipCommand cmd)
    {
        _currentUnzip = cmd;
        _unzipProgress[0] = 0;

        // A non-positive result or an empty entry list in lzma.ninfo is treated as a failed
        // archive.
        long filesInfo = lzma.get7zInfo(null, Common.TmpPath, cmd.bytes);
        if (filesInfo <= 0)
        {
            cmd.zipEntries = null;
            return;
        }
        if (lzma.ninfo.Count < 1)
        {
            cmd.zipEntries = null;
            return;
        }
        int r = 0;
        if (!cmd.unzipFully)
        {
            cmd.zipEntries = new string[] { lzma.ninfo.Count > 0 ? lzma.ninfo[0] : null };

            if (string.IsNullOrEmpty(cmd.zipEntries[0]))
            {
                return;
            }

            // Removing any leftover copy first means the File.Exists check in Update reflects this
            // extraction only.
            if (File.Exists(Path.Combine(Common.TmpPath, cmd.zipEntries[0])))
                File.Delete(Path.Combine(Common.TmpPath, cmd.zipEntries[0]));

            r = lzma.doDecompress7zip(null, Common.TmpPath, _unzipProgress, false, true, cmd.zipEntries[0], cmd.bytes);
        }
        else
        {
            // Stale files with the same names in toPath are deleted before extraction for the same
            // reason.
            cmd.zipEntries = new string[lzma.ninfo.Count];
            for (int i = 0; i < lzma.ninfo.Count; ++i)
            {
                cmd.zipEntries[i] = lzma.ninfo[i];
                if (File.Exists(Path.Combine(cmd.toPath, lzma.ninfo[i])))
                    File.Delete(Path.Combine(cmd.toPath, lzma.ninfo[i]));
            }
            r = lzma.doDecompress7zip(null, cmd.toPath, _unzipProgress, false, true, null, cmd.bytes);
        }

        // Only a result of 1 counts as success; anything else is reported as failure on the next
        // Update.
        if (r != 1)
        {
            cmd.zipEntries = null;
            return;
        }
    }

    void Update()
    {
        if (_currentUnzip != null)
        {            
            // On failure the command is detached from _currentUnzip before its callback runs.
            if (_currentUnzip.zipEntries == null)
            {
                UnzipCommand cmd2 = _currentUnzip;
                _currentUnzip = null;

                if (cmd2.unzipFully && cmd2.cb2 != null)
                    cmd2.cb2.Invoke(false);
                else if (!cmd2.unzipFully && cmd2.cb != null)
                    cmd2.cb.Invoke(null);
            }
            else
            {
                // While extraction is still running, returning here also keeps the queue below
                // from starting another command. For example, with 3 entries Update waits until
                // the counter reads 3.
                if (_unzipProgress[0] != _currentUnzip.zipEntries.Length)
                    return;

                UnzipCommand cmd2 = _currentUnzip;
                _currentUnzip = null;

                if (cmd2.unzipFully)
                {
                    bool success = true;
                    for (int i = 0; i < cmd2.zipEntries.Length; ++i)
                    {
                        if (!File.Exists(Path.Combine(cmd2.toPath, cmd2.zipEntries[i])))
                        {
                            success = false;
                            break;
                        }
                    }

                    // A partial extraction is rolled back by deleting whichever entries did land
                    // in toPath.
                    if (!success)
                    {
                        for (int i = 0; i < cmd2.zipEntries.Length; ++i)
                        {
                            if (File.Exists(Path.Combine(cmd2.toPath, cmd2.zipEntries[i])))
                                File.Delete(Path.Combine(cmd2.toPath, cmd2.zipEntries[i]));
                        }
                    }

                    if (cmd2.cb2 != null)
                        cmd2.cb2.Invoke(success);
                }
                else
                {
                    // The temporary copy is read, handed to cb, then deleted.
                    if (File.Exists(Path.Combine(Common.TmpPath, cmd2.zipEntries[0])))
                    {
                        byte[] bytes = File.ReadAllBytes(Path.Combine(Common.TmpPath, cmd2.zipEntries[0]));

                        if (cmd2.cb != null)
                            cmd2.cb.Invoke(bytes);

                        File.Delete(Path.Combine(Common.TmpPath, cmd2.zipEntries[0]));
                    }
                    else
                    {
                        if (cmd2.cb != null)
                            cmd2.cb.Invoke(null);
                    }
                }
            }
        }

        // At most one command starts per frame, and only once the previous one has finished or
        // failed above.
        if (_unzipCommands.Count > 0)
        {
            UnzipCommand cmd = _unzipCommands[0];
            _unzipCommands.RemoveAt(0);
            _Unzip(cmd);
        }
    }    

    /// <summary>
    /// Update calls cb2 when unzipFully is set and cb otherwise; zipEntries stays null until _Unzip
    /// fills it.
    /// </summary>
    private class UnzipCommand
    {
        public byte[] bytes;
        public string[] zipEntries;
        public string toPath;
        public bool unzipFully;
        public UnityAction<byte[]> cb;
        public UnityAction<bool> cb2;
    }
}
