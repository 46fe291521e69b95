/*
 * Checks the record type that stores values under numeric ids, the HRESULT helpers, the reentrant
 * critical section used directly and through SimpleLock, and the masking of secrets.
 */
using Proxy.Mono.Utility.PrxCom;
using Record = Proxy.Mono.Utility.PrxCom.Record;

namespace Proxy.Tests
{
    public class PrxComTests
    {
        [Fact]
        public void RecordKeepsFieldsOfEachKind()
        {
            var record = new Record();
            // Adds one field of each supported kind: bytes, a string, and signed and unsigned
            // 32-bit numbers.
            record.AddField(1, new byte[] { 9, 8, 7 });
            record.AddField(2, "text");
            record.AddField(3, -5);
            record.AddField(4, 0xFFFFFFF0u);

            Assert.True(record.GetField(1, out byte[] bytes));
            Assert.Equal(new byte[] { 9, 8, 7 }, bytes);
            Assert.True(record.GetField(2, out string text));
            Assert.Equal("text", text);
            Assert.True(record.GetField(3, out int number));
            Assert.Equal(-5, number);
            Assert.True(record.GetField(4, out uint unsignedNumber));
            Assert.Equal(0xFFFFFFF0u, unsignedNumber);
            Assert.Equal(4u, record.GetNumFields());

            var ids = new List<uint>();
            int offset = 0;
            // NextField walks the fields through offset and yields their ids in the order they
            // were added.
            while (record.NextField(ref offset, out uint id, out int dataOffset, out uint size))
                ids.Add(id);
            Assert.Equal(new uint[] { 1, 2, 3, 4 }, ids);

            // The copy constructor gives a separate record. Adding to the copy leaves the original
            // at four fields, and the copy's Data loads into a new record with all five fields.
            var copy = new Record(record);
            copy.AddField(5, "more");
            Assert.Equal(4u, record.GetNumFields());
            var rebuilt = new Record();
            rebuilt.SetRecordData(copy.Data);
            Assert.True(rebuilt.GetField(5, out string more));
            Assert.Equal("more", more);
            Assert.True(rebuilt.GetField(2, out text));
            Assert.Equal("text", text);
        }

        [Fact]
        public void RecordAnswersFalseForAbsentIdAndWrongSize()
        {
            var record = new Record();
            record.AddField(1, "abc");

            // A missing id answers false and leaves the out value null. A field whose stored size
            // does not fit the requested type also answers false.
            Assert.False(record.GetField(7, out string absent));
            Assert.Null(absent);
            Assert.False(record.GetField(1, out int wrongSize));
            Assert.False(new Record().GetField(1, out byte[] none));
        }

        [Fact]
        public void HresultSucceedsFailsAndHasMessages()
        {
            Assert.True(HRESULT.SUCCEEDED(0));
            // Codes 0 and 1 both count as success; codes with the high bit set count as failure.
            Assert.True(HRESULT.SUCCEEDED(1));
            Assert.False(HRESULT.SUCCEEDED(unchecked((int)0x80004005)));
            Assert.True(HRESULT.FAILED(unchecked((int)0x80070057)));
            Assert.False(HRESULT.FAILED(0));

            Assert.Equal("Unspecified error.", HRESULT.GetProxyErrorString(unchecked((int)0x80004005)));
            Assert.Equal("Not enough memory resources are available to complete this operation.", HRESULT.GetProxyErrorString(unchecked((int)0x8007000E)));
            // A code with no known message gives null.
            Assert.Null(HRESULT.GetProxyErrorString(0x12345));
        }

        [Fact]
        public void CriticalSectionReentersAndNestsWithSimpleLock()
        {
            var section = new PrxCriticalSection();
            int depth = 0;
            section.Lock(() =>
            {
                // The same thread can enter again, and enterCount tracks the nesting. It is 2
                // inside the inner Lock and inside the SimpleLock, back to 1 after each, and 0
                // with the lock released at the end.
                section.Lock(() => depth = section.enterCount);
                using (new SimpleLock(ref section, true))
                {
                    Assert.Equal(2, section.enterCount);
                }
                Assert.Equal(1, section.enterCount);
            });
            Assert.Equal(2, depth);
            Assert.Equal(0, section.enterCount);
            Assert.False(section.acquiredLock);
        }

        [Fact]
        public void CriticalSectionExcludesOtherThreads()
        {
            var section = new PrxCriticalSection();
            var entered = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            bool otherEntered = false;

            var holder = Task.Run(() => section.Lock(() =>
            {
                entered.Set();
                release.Wait();
            }));
            entered.Wait();
            var other = Task.Run(() =>
            {
                using (var simpleLock = new SimpleLock(ref section, true))
                {
                    otherEntered = true;
                }
            });
            // While the first task holds the section, the other thread stays blocked at SimpleLock
            // for the full 300 ms.
            Assert.False(other.Wait(300));
            Assert.False(otherEntered);

            release.Set();
            // Releasing the holder lets the waiting thread in within 5 s.
            Assert.True(Task.WaitAll(new[] { holder, other }, 5000));
            Assert.True(otherEntered);
        }

        [Fact]
        public void HideSecretMasksTheFirstHalf()
        {
            // Masks the first length / 2 characters: for "abcde", 5 / 2 = 2 stars, and "cde"
            // stays.
            Assert.Equal("**cde", Misc.HideSecret("abcde"));
            Assert.Equal("", Misc.HideSecret(""));
        }
    }
}
