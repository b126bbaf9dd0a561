/*
 * Holds three separate checks. FileLockManager refuses a lock file from another machine but takes
 * one from this machine with process ID int.MaxValue. EncryptionHelper gives different ciphertexts
 * for equal input that both decrypt alike. Trade slot keys are rebased to a new slot.
 */
using System.Text.Json;
using DalsaLix.Controls;
using DalsaLix.Services;

namespace DalsaLix.Tests;

/// <summary>The data file's lock, the machine-bound encryption and a pasted trade slot's keys.</summary>
public class ServiceTests
{
    [Fact]
    public void ALockTakenOnAnotherMachineIsKept()
    {
        var data = Sample.Create().Data;
        var foreign = new FileLockManager.LockInfo { ProcessId = int.MaxValue, MachineName = Environment.MachineName + "-OTHER" };
        File.WriteAllText(data + ".lock", JsonSerializer.Serialize(foreign));
        Assert.False(new FileLockManager().TryAcquireLock(data, "instance_test"));

        File.WriteAllText(data + ".lock", JsonSerializer.Serialize(new FileLockManager.LockInfo { ProcessId = int.MaxValue, MachineName = Environment.MachineName }));
        Assert.True(new FileLockManager().TryAcquireLock(data, "instance_test"));
    }

    [Fact]
    public void EqualValuesEncryptDifferentlyAndDecryptAlike()
    {
        var first = EncryptionHelper.Encrypt("same secret");
        var second = EncryptionHelper.Encrypt("same secret");
        Assert.NotEqual(first, second);
        Assert.Equal("same secret", EncryptionHelper.Decrypt(first));
        Assert.Equal("same secret", EncryptionHelper.Decrypt(second));
    }

    [Fact]
    public void APastedTradeSlotKeepsEachKeysForm()
    {
        Assert.Equal("Item_ID_2_5", TradeSlotClipboardPayload.Rebase221KeyToSlot("Item_ID_1_3", 2, 5));
        // Both key forms have their two indexes replaced with the new ones, and the trailing _3 of
        // the Required_Item form stays.
        Assert.Equal("Required_Item_2_5_3", TradeSlotClipboardPayload.Rebase221KeyToSlot("Required_Item_1_3_3", 2, 5));
    }
}
