// 打包：把发行目录压成 zip，AES-256-CBC 加密后附在安装程序末尾，
// 格式与 SetupForm.ReadPayload 读取的一致：[IV 16 B][密文][载荷起始偏移 8 B]。
// Usage: Pack.exe SETUP_EXE PAYLOAD_DIR OUT_EXE
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;

namespace ZupuSetup
{
    static class Pack
    {
        static void Main(string[] args)
        {
            // GetTempFileName reserves a unique name by creating an empty file, which has to go
            // because ZipFile.CreateFromDirectory throws if the destination already exists.
            string zipPath = Path.GetTempFileName();
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(args[1], zipPath);
            byte[] zip = File.ReadAllBytes(zipPath);
            File.Delete(zipPath);

            byte[] exe = File.ReadAllBytes(args[0]);
            // GetFullPath comes first because GetDirectoryName of a bare name like out.exe is
            // empty, and CreateDirectory rejects that.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(args[2])));
            using (Aes aes = Aes.Create())
            using (FileStream fs = new FileStream(args[2], FileMode.Create, FileAccess.Write))
            {
                aes.KeySize = 256;
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                // The key is the installer's own, so it comes from the same KeySeed values.
                aes.Key = (byte[])typeof(SetupForm).GetMethod("DerivePayloadKey",
                    BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                // A random IV is made on each run and stored in the output so the reader can
                // decrypt.
                aes.GenerateIV();
                byte[] cipher;
                using (ICryptoTransform enc = aes.CreateEncryptor())
                    cipher = enc.TransformFinalBlock(zip, 0, zip.Length);
                fs.Write(exe, 0, exe.Length);
                fs.Write(aes.IV, 0, 16);
                fs.Write(cipher, 0, cipher.Length);
                // The trailer is the stub's length, which is where the IV begins: for a
                // 100000-byte stub the IV sits at 100000 and the ciphertext runs from 100016 up to
                // the last 8 bytes.
                fs.Write(BitConverter.GetBytes((long)exe.Length), 0, 8);
            }
        }
    }
}
