/*
 * Splits one local file into consecutive byte ranges, each handled by its own PageSyncOperation,
 * and runs those parts alongside the base job. The constructor records the path and length and
 * creates a FileTransfer2 carrying the label. LoadParts builds the parts once and registers each
 * with StateProviders.Primary. Start, stop and close calls are passed on to the parts and to the
 * base job. Every part shares this job's by and wv, and its bv and bu events are re-raised through
 * this job.
 */
using System;
using System.Collections.Generic;
using System.Linq;

sealed class SplitFile : FileJob {
    protected override string GetStatusText() => null;
    protected override string StatusText => null;

    IEnumerable<PageSyncOperation> CreateParts() {
        long chunkCountLong = 1;
        var chunkSize        = FileJob.a(this.al_);

        // Ceiling division: a length of 10 with chunk size 4 gives 2 with remainder 2, so 3 parts.
        // A length of 0 yields no parts.
        chunkCountLong = this.al_ / chunkSize;
        if (this.al_ % chunkSize > 0) chunkCountLong++;

        for(long chunkIndex = 1, p1 = chunkCountLong + 1; chunkIndex < p1; chunkIndex++) {
            var offset = (chunkIndex - 1) * chunkSize;
            // Only the last part takes the remainder: with 10 and 4, the offsets are 0, 4 and 8,
            // and the sizes are 4, 4 and 2.
            var slice  = (chunkIndex == chunkCountLong) ? this.al_ - (chunkIndex - 1) * chunkSize : chunkSize;
            
            yield return new PageSyncOperation(this.ww, this.ac_, this.wy, this.wz, this.LocalPath, offset, slice, chunkIndex, chunkCountLong, chunkSize) {
                by = this.by,
                wv = this.wv,
                bv = this.RelayPrimaryEvent,
                bu = this.RelaySecondaryEvent
            };
        }
    }
    
    void WaitForActiveParts() {
        var attemptsStart = DateTime.UtcNow;
        // Polls every 100 ms while any part still has af_ set. After 30 seconds it reports through
        // @as, using wy and wz, and stops waiting.
        while (this.Parts.Any(cb => cb.af_)) {
            if ((DateTime.UtcNow - attemptsStart).TotalMilliseconds >= 30000) {
                this.@as(string.Concat(StringTable.bi(20941), this.wy, StringTable.bi(20745), this.wz));
                break;
            }
            System.Threading.Thread.Sleep(100);
        }
    }
    
    private PageSyncOperation[] parts = new PageSyncOperation[0];
    public PageSyncOperation[] Parts {
        get => this.parts;
        private set => this.parts = value;
    }
    public bool    HasActiveParts => this.af_ || this.Parts.Any(a => a.af_ || a.xa == 2);
    public bool     HasFinishedParts => this.xa == 2 || this.Parts.Any(a => a.xa == 2);
    
    public SplitFile(ClientCredentials credentials, StorageOptions options, string sourceName, string targetName, string filePath, string label) : base(credentials, options, sourceName, targetName) {
        this.LocalPath = filePath;
        this.al_ = PathUtils.GetFileLength(filePath);
        this.by = new FileTransfer2(this.al_) {
            Label = label
        };
    }
    
    public override void LoadParts() {
        if (this.x_) return;
        this.ap();
        // Parts are created only while the array is empty, so repeated loads reuse the existing
        // parts.
        if (!this.Parts.Any()) this.Parts = this.CreateParts().ToArray();
        CollectionExtensions.ForEach(this.Parts, cs => StateProviders.Primary.h(cs));
    }

    public override void CloseParts() {
        CollectionExtensions.ForEach(this.Parts, atm => atm.CloseParts());
        base.CloseParts();
    }

    public override void StartParts() {
        // Parts with ad_ set are skipped.
        CollectionExtensions.ForEach(from atm in this.Parts where !atm.ad_ select atm, atm => atm.StartParts());
        base.StartParts();
    }

    public override void StopParts() {
        CollectionExtensions.ForEach(this.Parts, a => ((FileJob)a).c());
        // Waiting comes after every part has been told to stop and before the base job stops.
        this.WaitForActiveParts();
        base.b();
        this.c();
    }

    /// <summary>
    /// The original sender is kept, so subscribers can tell which part raised the event.
    /// </summary>
    void RelayPrimaryEvent(object sender, EventArgs e) => this.bv?.Invoke(sender, e);
    void RelaySecondaryEvent(object sender, EventArgs e) => this.bu?.Invoke(sender, e);
}
