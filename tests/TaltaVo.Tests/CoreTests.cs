using System.Text;
using TaltaVo.Core.Protocol;
using TaltaVo.Core.Security;

namespace TaltaVo.Tests;

public class CoreTests
{
    static byte[] Screen(int w, int h, int seed)
    {
        var px = new byte[w * h * 4];
        // The bytes are deterministic. The seed changes only bytes from index 4000 on, because i /
        // 4000 is 0 before that.
        for (int i = 0; i < px.Length; i++) px[i] = (byte)(i * 7 + seed * (i / 4000));
        return px;
    }

    [Fact]
    public void FrameEncoderOutputAppliedByDecoderGivesBackThePixels()
    {
        const int w = 200, h = 130;
        // With 64-pixel tiles, 200×130 gives 4 × 3 = 12 tiles, and a key frame carries all of
        // them.
        using var enc = new FrameEncoder(w, h, 64);
        using var dec = new FrameDecoder(new HelloMessage(w, h, 64));
        var first = Screen(w, h, 1);
        var (data, count, key, _) = enc.Encode(first, w * 4);
        Assert.True(key);
        Assert.Equal(12, count);
        dec.Apply(data.Span, out _, out _, out _, out _);
        Assert.Equal(first, dec.Frame);

        // A delta: one region changes, only its tiles travel.
        var second = (byte[])first.Clone();
        // Rows 70–89 and columns 10–39 fall inside the single tile at (0, 64). Only the green byte
        // is flipped.
        for (int y = 70; y < 90; y++) for (int x = 10; x < 40; x++) second[(y * w + x) * 4 + 1] ^= 0x5A;
        (data, count, key, _) = enc.Encode(second, w * 4);
        Assert.False(key);
        Assert.Equal(1, count);
        var header = dec.Apply(data.Span, out int minX, out int minY, out _, out _);
        Assert.Equal((0, 64), (minX, minY));
        // This is the second frame the encoder produced.
        Assert.Equal(2u, header.FrameId);
        Assert.Equal(second, dec.Frame);
    }

    [Fact]
    public async Task MessageStreamCarriesTypedMessagesInOrder()
    {
        var pipe = new MemoryStream();
        // With ownsStream false, Dispose leaves the MemoryStream open so it can be read back.
        var writer = new MessageStream(pipe, ownsStream: false);
        var hello = new byte[HelloMessage.Size];
        new HelloMessage(1920, 1080, 64).Write(hello);
        await writer.SendAsync(1, hello, default);
        // Message type 11 is sent with an empty payload and must still arrive as a zero-length
        // message.
        await writer.SendBatchAsync([(8, Encoding.UTF8.GetBytes("hi")), (11, Array.Empty<byte>())], default);
        writer.Dispose();
        Assert.True(pipe.CanRead);

        pipe.Position = 0;
        using var reader = new MessageStream(pipe, bufferedReads: true);
        var (t1, p1) = await reader.ReceiveAsync(default);
        Assert.Equal((byte)1, t1);
        Assert.Equal(new HelloMessage(1920, 1080, 64), HelloMessage.Read(p1.Span));
        var (t2, p2) = await reader.ReceiveAsync(default);
        Assert.Equal((8, "hi"), (t2, Encoding.UTF8.GetString(p2.Span)));
        var (t3, p3) = await reader.ReceiveAsync(default);
        Assert.Equal((11, 0), (t3, p3.Length));
        // Reading past the last message throws instead of returning an empty message.
        await Assert.ThrowsAsync<EndOfStreamException>(async () => await reader.ReceiveAsync(default));
    }

    [Fact]
    public void TotpMatchesTheRfc6238Sha1VectorsAndRefusesAWrongCode()
    {
        var key = Encoding.ASCII.GetBytes("12345678901234567890");
        var secret = Totp.Base32Encode(key);
        // Steps are unix / 30. The last time lies past the 32-bit seconds range.
        foreach (var (unix, code) in new[] { (59L, "94287082"), (1111111109L, "07081804"), (1234567890L, "89005924"), (20000000000L, "65353130") })
        {
            Assert.Equal(code, Totp.CodeForStep(key, unix / 30, 8));
            var at = DateTimeOffset.FromUnixTimeSeconds(unix);
            // The six-digit code is the last six digits of the eight-digit one.
            Assert.Equal(code[2..], Totp.Code(secret, at));
            Assert.True(Totp.Verify(secret, code[2..], at: at));
            // One more, modulo 10^6 and padded to six digits, so "999999" becomes "000000".
            var wrong = ((int.Parse(code[2..]) + 1) % 1000000).ToString("D6");
            Assert.False(Totp.Verify(secret, wrong, at: at));
        }
    }

    [Fact]
    public void PasswordProofAcceptsTheRightSecretAndBindsTheCode()
    {
        var secret = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes("hlx-v1:pw")));
        var proof = PasswordProof.Make(secret, "n1", "123456789");
        Assert.True(PasswordProof.Verify(secret, "n1", "123456789", proof));
        // Replace swaps every occurrence of the first character, so the secret surely differs.
        Assert.False(PasswordProof.Verify(secret.Replace(secret[0], secret[0] == 'A' ? 'B' : 'A'), "n1", "123456789", proof));
        Assert.False(PasswordProof.Verify(secret, "n2", "123456789", proof));
        Assert.False(PasswordProof.Verify(secret, "n1", "987654321", proof));

        var withCode = PasswordProof.WithCode(secret, "123456");
        var coded = PasswordProof.Make(withCode, "n1", "123456789");
        // A code bound with WithCode is verified by appending it to the nonce after '|'.
        Assert.True(PasswordProof.Verify(secret, "n1|123456", "123456789", coded));
        // Without the code in the nonce, the proof fails.
        Assert.False(PasswordProof.Verify(secret, "n1", "123456789", coded));
        Assert.False(PasswordProof.Verify(secret, "n1|654321", "123456789", coded));
        // A second code replaces the first rather than stacking.
        Assert.True(PasswordProof.Verify(secret, "n1|000111", "123456789",
            PasswordProof.Make(PasswordProof.WithCode(withCode, "000111"), "n1", "123456789")));
    }

    [Fact]
    public void InputMessageRoundTripsEachKind()
    {
        // Values such as 70000, -5 and uint.MaxValue probe the edges of each field.
        var msgs = new[]
        {
            InputMessage.Move(-5, 70000),
            InputMessage.MouseBtn(MouseButtonId.X2, down: true, 3, 4),
            InputMessage.Wheel(-120, 240, 1, 2),
            InputMessage.KeyEvent(0x41, down: false) with { Flags = InputFlags.ModifiersValid | InputFlags.Shift | InputFlags.Meta },
            InputMessage.Char('é'),
            InputMessage.Command(InputCommand.CtrlAltDel),
            InputMessage.FrameAck(uint.MaxValue),
            InputMessage.Ping(9, 1000, 70000, 3, 5),
        };
        var buf = new byte[InputMessage.Size];
        foreach (var m in msgs)
        {
            m.Write(buf);
            Assert.Equal(m, InputMessage.Read(buf));
        }
        // The buffer still holds the Ping, the last message written.
        var ping = InputMessage.Read(buf);
        Assert.Equal((short)short.MaxValue, ping.WheelV);
        // This catches two commands sharing one value.
        Assert.Equal(6, Enum.GetValues<InputCommand>().Distinct().Count());
    }

    [Fact]
    public void FileWireReadsBackWhatWasWritten()
    {
        var bytes = FileWire.Begin(FileOp.Offer).U32(7).I64(-1).Str("dir/ä.txt").U8(3).Bytes([1, 2, 3]).End();
        var r = new FileWire.Reader(bytes);
        Assert.Equal(FileOp.Offer, r.Op);
        // Op does not consume the op byte, so SkipOp must come before the fields.
        r.SkipOp();
        Assert.Equal((7u, -1L, "dir/ä.txt", (byte)3), (r.U32(), r.I64(), r.Str(), r.U8()));
        Assert.Equal(new byte[] { 1, 2, 3 }, r.Rest().ToArray());
        // Str refuses an over-long string when writing, not when reading.
        Assert.Throws<InvalidDataException>(() => FileWire.Begin(FileOp.Offer).Str(new string('x', 70000)));
    }

    [Fact]
    public void AccountTokenVerifiesSignedAndRefusesTampered()
    {
        var key = new byte[32];
        // This makes the key differ from the zeroed key the forgery is signed with.
        key[0] = 9;
        var claims = new AccountClaims { UserId = Guid.NewGuid(), Plan = "pro", Expires = DateTimeOffset.UtcNow.AddHours(1).ToUnixTimeSeconds() };
        var token = AccountToken.Sign(claims, key);
        Assert.Equal(claims.UserId, AccountToken.Verify(token, key)!.UserId);
        // Peek reads the claims without a key or a signature check.
        Assert.Equal("pro", AccountToken.Peek(token)!.Plan);

        var forged = AccountToken.Sign(new AccountClaims { UserId = claims.UserId, Plan = "business", Expires = claims.Expires }, new byte[32]);
        // The forged first part joined to the genuine second part must not pass.
        Assert.Null(AccountToken.Verify(forged.Split('.')[0] + "." + token.Split('.')[1], key));
        Assert.Null(AccountToken.Verify(forged, key));
        // Expires = 1 is long past, so even a correctly signed token is refused.
        var expired = AccountToken.Sign(new AccountClaims { Expires = 1 }, key);
        Assert.Null(AccountToken.Verify(expired, key));
    }

    [Fact]
    public void RelayControlMessagesEncodeCamelCaseWithoutNulls()
    {
        var m = new ControlMessage { T = RelayProtocol.Connect, Target = "123456789", MaxMinutes = 5, Ok = false };
        var json = Encoding.UTF8.GetString(RelayProtocol.Encode(m));
        // The null Id is left out, but Ok = false is kept.
        Assert.Equal("{\"t\":\"connect\",\"target\":\"123456789\",\"ok\":false,\"maxMinutes\":5}", json);
        var back = RelayProtocol.Decode(Encoding.UTF8.GetBytes(json));
        Assert.Equal((m.T, m.Target, m.MaxMinutes, m.Ok, (string?)null), (back.T, back.Target, back.MaxMinutes, back.Ok, back.Id));
        // JSON "null" has no message and is refused.
        Assert.Throws<InvalidDataException>(() => RelayProtocol.Decode("null"u8));
    }
}
