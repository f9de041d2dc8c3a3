/*
 * Keeps one process-wide set of named counts, locking the dictionary on every read and write.
 * ToReport writes them as "key:count;" text, and FromText parses that text into a separate
 * instance, not the shared one.
 */
using System;
using System.Collections.Generic;
using System.Text;

public class ConfigCounter
{
    private Dictionary<string, int> memoryBank = new Dictionary<string, int>();
    /// <summary>
    /// Lazy builds the shared instance on the first Instance read and is thread-safe by default.
    /// </summary>
    private static readonly Lazy<ConfigCounter> objectBank = new Lazy<ConfigCounter>(() => new ConfigCounter());

    private ConfigCounter()
    {
    }

    public static ConfigCounter Instance
    {
        get
        {
            return objectBank.Value;
        }
    }

    public void Increment(string key)
    {
        lock (memoryBank) 
        {
            // The first Increment for a key stores 0 and then raises it, so the count reads 1.
            if (!memoryBank.ContainsKey(key))
            {
                memoryBank.Add(key, 0);
            }
            memoryBank[key]++;
        }
    }
    public string[] Keys {
        get 
        {
            lock (memoryBank)
            {
                // The keys are copied to an array under the lock, so callers can loop over them
                // without holding it.
                string[] keys = new string[memoryBank.Count];
                memoryBank.Keys.CopyTo(keys, 0);
                return keys;
            }
        }
    }

    public int GetCount(string key)
    {
        lock (memoryBank)
        {
            // Throws KeyNotFoundException for a key that was never incremented.
            return memoryBank[key];
        }
    }
    
    public string ToReport()
    {
        lock (memoryBank)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string key in memoryBank.Keys)
            {
                sb.AppendFormat("{0}:{1};", key, memoryBank[key]);
            }
            return sb.ToString();
        }
    }

    public static ConfigCounter FromText(string str)
    {
        // Example: "a:2;b:5;" yields a=2 and b=5. An entry with no count after ':' is skipped, a
        // non-numeric count makes int.Parse throw, and a repeated key makes Add throw.
        string[] sets = str.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        string[] parts;
        Dictionary<string, int> temp = new Dictionary<string, int>();
        for (int i = 0; i < sets.Length; i++)
        {
            parts = sets[i].Split(new[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                temp.Add(parts[0], int.Parse(parts[1]));
            }
        }
        return new ConfigCounter { memoryBank = temp };
    }
}
