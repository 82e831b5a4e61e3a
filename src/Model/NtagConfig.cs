/*
 * Builds and parses a 16-byte tag configuration block. AsByte places the mirror configuration,
 * mirror page, auth page, access configuration, a 4-byte password and a 2-byte acknowledge at
 * fixed offsets, and fills a default for each part left null. FromByte reads a 16-byte array back
 * into those parts. Each nested class wraps one byte. Two of them keep a BitArray and expose named
 * bit fields, and two hold a plain byte. Password and acknowledge are set only through setters
 * that check their length.
 */
using System.Collections;
using ALTANIX.Types;

namespace ALTANIX.Model;

/// <summary>
/// https://www.nxp.com/docs/en/data-sheet/NTAG213_215_216.pdf
/// </summary>
public class NtagConfig
{
    /// <summary>
    /// Holds 4 bytes or null. When null, AsByte writes 0xFF into bytes 8-11.
    /// </summary>
    private byte[] _password;
    /// <summary>
    /// Holds 2 bytes or null. When null, AsByte writes 0xFF 0xFF into bytes 12-13.
    /// </summary>
    private byte[] _pack;

    /// <summary>
    /// see NXP DataSheet chapter 8.7.3
    /// </summary>
    public MirrorConfigurationByte mirrorConfigurationByte { get; set; }
    /// <summary>
    /// see NXP DataSheet chapter 8.7.4
    /// </summary>
    public MirrorPage mirrorPage { get; set; }
    /// <summary>
    /// see NXP DataSheet chapter 8.7.5
    /// </summary>
    public Auth0Byte auth0Byte { get; set; }
    /// <summary>
    /// see NXP DataSheet chapter 8.7.6
    /// </summary>
    public AccessConfigurationByte accessConfigurationByte { get; set; }
    /// <summary>
    /// Returns a new 16-byte array each call. Any null part falls back to a fixed default, so a
    /// fresh instance still yields a full block. For example, byte 0 defaults to 0x04, which is bit
    /// 2, the same strong-mode bit the parameterless MirrorConfigurationByte constructor sets.
    /// </summary>
    public byte[] AsByte()
    {
        // create memory blob
        byte[] byteStream = new byte[16];

        //byte 0
        if (mirrorConfigurationByte != null)
            byteStream[0] = mirrorConfigurationByte.AsByte();
        else
            byteStream[0] = 0x04; // strong mode as default

        // byte 1
        byteStream[1] = 0x00; //Reserved for future use

        //byte 2
        if (mirrorPage != null)
            byteStream[2] = mirrorPage.AsByte();
        else
            byteStream[2] = 0x00;

        // byte 3
        if (auth0Byte != null)
            byteStream[3] = auth0Byte.AsByte();
        else
            byteStream[3] = 0xFF;

        // byte 4
        if (accessConfigurationByte != null)
            byteStream[4] = accessConfigurationByte.AsByte();
        else
            byteStream[4] = 0x00;

        // byte 5-7
        byteStream[5] = 0x05; //Reserved for future use
        byteStream[6] = 0x00; //Reserved for future use
        byteStream[7] = 0x00; //Reserved for future use

        // bytes 8-11
        if (_password != null)
            Array.Copy(_password, 0, byteStream, 8, 4);
        else
        {
            byteStream[8] = 0xFF;
            byteStream[9] = 0xFF;
            byteStream[10] = 0xFF;
            byteStream[11] = 0xFF;
        }

        // bytes 12-13
        if (_pack != null)
        {
            // Only two bytes are read, which SetPasswordAcknowledge enforces by rejecting any
            // other length.
            byteStream[12] = _pack[0];
            byteStream[13] = _pack[1];
        }
        else
        {
            byteStream[12] = 0xFF;
            byteStream[13] = 0xFF;
        }

        // bytes 14-15
        byteStream[14] = 0x00; //Reserved for future use
        byteStream[15] = 0x00; //Reserved for future use

        return byteStream;
    }
    /// <summary>
    /// Null or any length other than 16 returns silently and leaves all state unchanged. Bytes 1,
    /// 5-7 and 14-15 are not read. The password goes through SetPassword, so its length check
    /// applies.
    /// </summary>
    public void FromByte(byte[] value)
    {
        if (value == null || value.Length != 16) return;

        //byte 0
        mirrorConfigurationByte = new MirrorConfigurationByte(value[0]);
        //byte 2
        mirrorPage = new MirrorPage(value[2]);
        //byte 3
        auth0Byte = new Auth0Byte(value[3]);
        //byte 4
        accessConfigurationByte = new AccessConfigurationByte(value[4]);

        //byte 8-11
        byte[] pass = new byte[4];
        Array.Copy(value, 8, pass, 0, 4);
        SetPassword(pass);

        // The acknowledge becomes 0x00 0x00 whatever bytes 12-13 held. A later AsByte therefore
        // writes zeros there, not the 0xFF used when it is null.
        _pack = new byte[2];
        _pack[0] = 0x00;
        _pack[1] = 0x00;
    }

    /// <summary>
    /// Null stores four zero bytes instead of null, so AsByte then writes 00 00 00 00 rather than
    /// the 0xFF default. Any length other than 4 throws. The caller's array is stored as is, so
    /// later edits to it show up in AsByte.
    /// </summary>
    public void SetPassword(byte[] password)
    {
        if (password == null)
        {
            _password = new byte[4];
            return;
        }

        if (password.Length != 4)
            throw new ArgumentOutOfRangeException(password.Length +
                                                  " is not an allowed length for the password");
        _password = password;
    }

    public byte[] GetPassword()
    {
        return _password;
    }

    /// <summary>
    /// Null stores 0xFF 0xFF, which matches the AsByte default. Any length other than 2 throws, and
    /// the caller's array is stored as is.
    /// </summary>
    public void SetPasswordAcknowledge(byte[] acknowledge)
    {
        if (acknowledge == null)
        {
            _pack = new byte[2];
            _pack[0] = 0xFF;
            _pack[1] = 0xFF;
            return;
        }

        if (acknowledge.Length != 2)
            throw new ArgumentOutOfRangeException(acknowledge.Length +
                                                  " is not an allowed length for pack");
        _pack = acknowledge;
    }
    public byte[] GetPasswordAcknowledge()
    {
        return _pack;
    }

    /// <summary>
    /// Bits 7-6 hold the mirror type, bits 5-4 the mirror byte position, and bit 2 strong mode.
    /// </summary>
    public class MirrorConfigurationByte
    {
        private readonly BitArray _mirrorConfig = new(8);

        public MirrorConfigurationByte()
        {
            _mirrorConfig.SetAll(false);
            SetStrongMode(true);
        }

        /// <summary>
        /// A BitArray built from an int holds 32 bits, and bits 0-7 are the byte's bits. AsByte
        /// returns only that lowest byte.
        /// </summary>
        public MirrorConfigurationByte(byte initialValue)
        {
            _mirrorConfig = new BitArray(new[] { (int)initialValue });
        }

        public void SetMirrorConfiguration(MirrorConfigurationType conf)
        {
            // bitMap[0] is the enum's low bit. For example, COUNTER_MIRROR (0b10) sets bit 7 and
            // clears bit 6.
            var bitMap = new BitArray(new[] { (int)conf });
            
            _mirrorConfig[7] = bitMap[1];
            _mirrorConfig[6] = bitMap[0];
        }

        public MirrorConfigurationType GetMirrorConfiguration()
        {
            var bitMap = new BitArray(2);
            bitMap[1] = _mirrorConfig[7];
            bitMap[0] = _mirrorConfig[6];

            // CopyTo packs bit 0 into the int's lowest bit. So with bits 7 and 6 both set, this
            // reads back 3 (UID_COUNTER_MIRROR).
            var arr = new int[1];
            bitMap.CopyTo(arr, 0);
            return (MirrorConfigurationType)arr[0];
        }

        public void SetMirrorByte(MirrorBytePagePos pos)
        {

            // POS2 (2) sets bit 5 and clears bit 4.
            var bitMap = new BitArray(new int[] { (short)pos });

            _mirrorConfig[5] = bitMap[1];
            _mirrorConfig[4] = bitMap[0];
        }

        /// <summary>
        /// Returns the 0-3 position as a plain int, read the same way as GetMirrorConfiguration.
        /// </summary>
        public int GetMirrorByte()
        {
            var bitMap = new BitArray(2);
            bitMap[1] = _mirrorConfig[5];
            bitMap[0] = _mirrorConfig[4];
            
            var arr = new int[1];
            bitMap.CopyTo(arr, 0);
            return arr[0];
        }

        public void SetStrongMode(bool enabled)
        {
            _mirrorConfig[2] = enabled;
        }

        public bool GetStrongMode()
        {
            return _mirrorConfig[2];
        }
        public byte AsByte()
        {
            // A length of 8 gives one byte. A length of 32, from the byte constructor, gives four
            // bytes, and the first holds bits 0-7.
            var bytes = new byte[(int)Math.Ceiling((double)_mirrorConfig.Length / 8)];
            _mirrorConfig.CopyTo(bytes, 0);
            return bytes[0];
        }

    }

    public class MirrorPage
    {
        /// <summary>
        /// Defaults to 0, the same value AsByte uses when no MirrorPage is set.
        /// </summary>
        private byte _page;

        public MirrorPage()
        {
        }

        public MirrorPage(byte page)
        {
            _page = page;
        }

        /// <summary>
        /// This overload stores the given page, while the parameterless overload returns it.
        /// </summary>
        public void GetPageByte(byte page)
        {
            _page = page;
        }

        public byte GetPageByte()
        {
            return _page;
        }

        /// <summary>
        /// set the mirror page from an int
        /// </summary>
        /// <param name="page"></param>
        public void FromInt(int page)
        {
            // Convert.ToByte throws OverflowException for values outside 0-255.
            _page = Convert.ToByte(page);
        }

        public int GetPageAsInt()
        {
            return Convert.ToInt32(_page);
        }

        public byte AsByte()
        {
            return _page;
        }
    }

    public class Auth0Byte
    {
        private byte _authPage;

        /// <summary>
        /// Defaults to 0xFF, the same value NtagConfig.AsByte writes when no Auth0Byte is set.
        /// </summary>
        public Auth0Byte()
        {
            _authPage = 0xFF;
        }

        public Auth0Byte(byte value)
        {
            _authPage = value;
        }

        public void SetAuthPageByte(byte authPage)
        {
            _authPage = authPage;
        }

        public byte GetAuthPageByte()
        {
            return _authPage;
        }

        /// <summary>
        /// set the authpage from an int
        /// </summary>
        /// <param name="authPage"></param>
        public void FromInt(int authPage)
        {
            // Like MirrorPage.FromInt, this throws for values outside 0-255.
            _authPage = Convert.ToByte(authPage);
        }

        public int GetPageAsInt()
        {
            return Convert.ToInt32(_authPage);
        }

        public byte AsByte()
        {
            return _authPage;
        }
    }

    /// <summary>
    /// Bit 7 is the protection type and bit 6 the config lock. Bit 4 enables the counter, bit 3
    /// sets counter protection, and bits 2-0 hold the auth limit. No method sets bit 5.
    /// </summary>
    public class AccessConfigurationByte
    {
        private readonly BitArray _accessConfig = new(8);

        public AccessConfigurationByte()
        {
            _accessConfig.SetAll(false);
        }

        /// <summary>
        /// Built from a one-byte array, so it holds exactly 8 bits, unlike the 32 bits of the
        /// int-based constructor in MirrorConfigurationByte.
        /// </summary>
        public AccessConfigurationByte(byte initialValue)
        {
            byte[] bytes = { initialValue };
            _accessConfig = new BitArray(bytes);
        }

        public void SetProtectionType(ProtectionConfigurationType conf)
        {
            // Only the enum's low bit is used. READ_WRITE_PROTECTION (1) sets bit 7, and
            // WRITE_ACCESS_PROTECTION clears it.
            var bitMap = new BitArray(new[] { (int)conf });

            _accessConfig[7] = bitMap[0];
        }

        public ProtectionConfigurationType GetProtectionType()
        {
            var bits = new BitArray(1);
            bits[0] = _accessConfig[7];

            var arr = new int[1];
            bits.CopyTo(arr, 0);
            return (ProtectionConfigurationType)arr[0];
        }

        public void SetCFGLCK(bool locked)
        {
            _accessConfig[6] = locked;
        }

        public bool GetCfglck()
        {
            return _accessConfig[6];
        }

        public void SetNfcCntEn(bool enabled)
        {
            _accessConfig[4] = enabled;
        }

        public bool GetNfcCntEn()
        {
            return _accessConfig[4];
        }

        public void SetNfcCntPwdProtType(bool enabled)
        {
            _accessConfig[3] = enabled;
        }

        public bool GetNfcCntPwdProtType()
        {
            return _accessConfig[3];
        }

        /// <param name="maxAuthenticationFailures">
        /// 0: Unlimited Password Attempts. 
        /// 1-7: Max. limited password attempts
        /// </param>
        public void SetAuthLim(int maxAuthenticationFailures)
        {
            // The range 0-7 is exactly what fits in the three bits 0-2.
            if (maxAuthenticationFailures > 7 || maxAuthenticationFailures < 0)
                throw new ArgumentOutOfRangeException(maxAuthenticationFailures +
                                                      " authentication failures. Authlim has to be 0 for deactivation or 1-7 for x possible wrong inputs");

        // A BitArray built from an int has 32 bits, so both Length checks below pass and bits 1
        // and 2 are always copied. For example, 5 (0b101) sets bits 0 and 2 and clears bit 1.
        var numericValue = new BitArray(new[] { maxAuthenticationFailures });

        _accessConfig[0] = numericValue[0];

        if (numericValue.Length > 1)
        { 
            _accessConfig[1] = numericValue[1]; 
        }   
        else 
        { 
            _accessConfig[1] = false; 
        }
            if (numericValue.Length > 2)
                _accessConfig[2] = numericValue[2];
            else
                _accessConfig[2] = false;
        }

        public int GetAuthLim()
        {
            // Copies bits 0-2 into a separate array so the loop below can read them from highest
            // to lowest.
            BitArray numericValue = new BitArray(3)
            {
                [0] = _accessConfig[0],
                [1] = _accessConfig[1],
                [2] = _accessConfig[2]
            };

            var sb = new System.Text.StringBuilder();

            // Writes the highest bit first, so bits 2 and 0 set give the string "101". Parsed in
            // base 2, that returns 5.
            for (int i = 2; i >= 0; i--)
            {
                if(numericValue[i])
                    sb.Append(1);
                else
                    sb.Append(0);
            }

            return System.Convert.ToInt32(sb.ToString(), 2);
        }

        /// <summary>
        /// CopyTo packs bit 0 into the byte's lowest bit, so the eight flags come back as one byte
        /// for byte 4 of NtagConfig.AsByte.
        /// </summary>
        public byte AsByte()
        {
            var bytes = new byte[1];
            _accessConfig.CopyTo(bytes,0);
            return bytes[0];
        }
    }


}
