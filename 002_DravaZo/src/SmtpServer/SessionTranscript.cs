using System;
using System.Collections.Generic;

internal class SessionTranscript
{
    private int _maxEntries = (64); // default is 64 verbose line history
    private int _maxCompletedDialogs = (24); // default is 24 verbose line ended

    private Queue<KeyValuePair<DateTime, string>> _entries = new Queue<KeyValuePair<DateTime, string>>();
    private List<string> _completedDialogs = new List<string>();

    public int MaxEntries
    {
        get { return _maxEntries; }
        set
        {
            _maxEntries = value;
        }
    }

    public int MaxCompletedDialogs
    {
        get { return _maxCompletedDialogs; }
        set
        {
            _maxCompletedDialogs = value;
        }
    }

    /// <summary>
    /// Returns the verbose entries, the completed header and dialogs, then the alive header, all in
    /// reverse order of insertion.
    /// </summary>
    public string[] GetLines()
    {
        // remove any expired lines
        TrimEntries();

        // build new list of verbose log lines
        List<string> list = new List<string>();
        foreach (var pair in _entries)
        {
            list.Add(pair.Value);
        }

        // add completed sessions
        list.Add("======== The following SMTP dialog(s) were completed ===========\r\n");
        foreach (string line in _completedDialogs)
        {
            list.Add(line);
        }

        // add any dialog that may have not completed
        list.Add("========The following SMTP dialog(s) are still alive ===========\r\n");

        // reverse as we want in date order
        list.Reverse();

        return list.ToArray();
    }

    public void AddEntry(string value)
    {
        // Trimming runs before the enqueue, so the queue can hold MaxEntries + 1 lines until the
        // next trim. GetLines trims first, so it never returns more than MaxEntries.
        TrimEntries();

        if (string.IsNullOrEmpty(value) == true)
            return;

        _entries.Enqueue(new KeyValuePair<DateTime, string>(DateTime.UtcNow, value));
    }

    private void TrimEntries()
    {
        // A MaxEntries of zero or less empties the queue. The Count > 0 test stops the loop once
        // it is empty.
        while (_entries.Count > 0 && _entries.Count > MaxEntries)
        {
            _entries.Dequeue();
        }
    }

    public void ClearAll()
    {
        // clear active and completed sessions
        _entries.Clear();
        _completedDialogs.Clear();
    }

    public void ClearCompletedDialogs()
    {
        // only clear completed sessions
        _completedDialogs.Clear();
    }

    public void AddCompletedDialog(string value)
    {
        if (string.IsNullOrEmpty(value) == true)
            return;

        _completedDialogs.Add(value);
    }
}
