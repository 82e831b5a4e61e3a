/*
 * Checks the NtagConfig serializer in both directions. One test fills all four sub-objects with
 * non-default settings and serializes them with AsByte. It parses the bytes into a fresh
 * NtagConfig with FromByte, then compares the exact 16-byte image and each getter's result. The
 * other test checks that an out-of-range authentication limit, or a password or acknowledge array
 * of the wrong length, throws ArgumentOutOfRangeException.
 */
using ALTANIX.Model;
using ALTANIX.Types;

namespace ALTANIX.Tests;

public class NtagConfigTests
{
    [Fact]
    public void AsByte_FollowsDataSheetLayoutAndReadsBack()
    {
        // The sub-objects are assigned explicitly so the setters below act on known instances; the
        // mirror page and Auth0 values land unchanged in bytes 2 and 3 of the image.
        var config = new NtagConfig
        {
            mirrorConfigurationByte = new NtagConfig.MirrorConfigurationByte(),
            mirrorPage = new NtagConfig.MirrorPage(0x10),
            auth0Byte = new NtagConfig.Auth0Byte(0x04),
            accessConfigurationByte = new NtagConfig.AccessConfigurationByte()
        };
        config.mirrorConfigurationByte.SetMirrorConfiguration(MirrorConfigurationType.UID_COUNTER_MIRROR);
        config.mirrorConfigurationByte.SetMirrorByte(MirrorBytePagePos.POS2);
        config.accessConfigurationByte.SetProtectionType(ProtectionConfigurationType.READ_WRITE_PROTECTION);
        config.accessConfigurationByte.SetCFGLCK(true);
        config.accessConfigurationByte.SetNfcCntEn(true);
        config.accessConfigurationByte.SetAuthLim(5);
        config.SetPassword([0x01, 0x02, 0x03, 0x04]);
        config.SetPasswordAcknowledge([0xAA, 0xBB]);

        byte[] bytes = config.AsByte();
        var back = new NtagConfig();
        back.FromByte(bytes);

        // Byte 0 is the mirror configuration, whose strong-mode flag reads back true although
        // never set; byte 4 holds the access flags, bytes 8 to 11 the password, 12 and 13 the
        // acknowledge, and the rest stays zero.
        Assert.Equal([0xE4, 0x00, 0x10, 0x04, 0xD5, 0x05, 0x00, 0x00, 0x01, 0x02, 0x03, 0x04, 0xAA, 0xBB, 0x00, 0x00], bytes);
        Assert.Equal(MirrorConfigurationType.UID_COUNTER_MIRROR, back.mirrorConfigurationByte.GetMirrorConfiguration());
        Assert.Equal((int)MirrorBytePagePos.POS2, back.mirrorConfigurationByte.GetMirrorByte());
        Assert.True(back.mirrorConfigurationByte.GetStrongMode());
        Assert.Equal(0x10, back.mirrorPage.GetPageAsInt());
        Assert.Equal(0x04, back.auth0Byte.GetPageAsInt());
        Assert.Equal(ProtectionConfigurationType.READ_WRITE_PROTECTION, back.accessConfigurationByte.GetProtectionType());
        Assert.True(back.accessConfigurationByte.GetCfglck());
        Assert.True(back.accessConfigurationByte.GetNfcCntEn());
        // Never set above, so it must read back false.
        Assert.False(back.accessConfigurationByte.GetNfcCntPwdProtType());
        Assert.Equal(5, back.accessConfigurationByte.GetAuthLim());
        // Only the password is compared here; the acknowledge is checked through the byte image
        // alone.
        Assert.Equal([0x01, 0x02, 0x03, 0x04], back.GetPassword());
    }

    [Fact]
    public void OutOfRangeSettings_Throw()
    {
        var access = new NtagConfig.AccessConfigurationByte();
        var config = new NtagConfig();

        // 8 and -1 must be rejected, while 5 is accepted in the test above.
        Assert.Throws<ArgumentOutOfRangeException>(() => access.SetAuthLim(8));
        Assert.Throws<ArgumentOutOfRangeException>(() => access.SetAuthLim(-1));
        // The password must be four bytes and the acknowledge two, so three bytes fails both.
        Assert.Throws<ArgumentOutOfRangeException>(() => config.SetPassword([0x01, 0x02, 0x03]));
        Assert.Throws<ArgumentOutOfRangeException>(() => config.SetPasswordAcknowledge([0x01, 0x02, 0x03]));
    }
}
