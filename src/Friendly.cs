/*
 * Computes a 64-bit value from this assembly's identity and caches it in scrambled form. GetValue
 * returns 0 unless its caller, checked through the calling assembly and a stack frame, lies in
 * this assembly. Otherwise it loads the cached value under a lock on _fr. If that is 0, it hashes
 * bytes built from the public key token, the assembly name and nested types' metadata tokens, then
 * stores the result. FriendlyInternal keeps the value as two ints mixed by 32 keyed rounds. The
 * Token classes and Mix fold metadata tokens into one int, so the result changes whenever these
 * types' tokens change.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;

internal static class Friendly
{
    /// <summary>
    /// Holds the cached value and also serves as the lock object, so loading, computing and storing
    /// happen as one step.
    /// </summary>
    private static FriendlyInternal _fr = new FriendlyInternal();

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static long GetValue()
    {
        // NoInlining keeps this method a real frame, so GetCallingAssembly and the stack-frame
        // check see the method that called GetValue.
        if (Assembly.GetCallingAssembly() != typeof(Friendly).Assembly || !IsTrustedCaller())
        {
            return 0;
        }
        lock (_fr)
        {
            long result = _fr.Load();
            // 0 means nothing has been computed yet. A computed result that happened to be 0 would
            // be recomputed on every call.
            if (result == 0)
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                System.Collections.Generic.List<byte> list = new System.Collections.Generic.List<byte>();
                System.Reflection.AssemblyName assemblyName;
                try
                {
                    assemblyName = assembly.GetName();
                }
                catch
                {
                    // If GetName fails, the name is parsed from FullName instead.
                    assemblyName = new System.Reflection.AssemblyName(assembly.FullName);
                }
                byte[] bytes = assemblyName.GetPublicKeyToken();
                // An empty token, as for an assembly without a strong name, contributes no bytes,
                // the same as null.
                if (bytes != null && bytes.Length == 0)
                {
                    bytes = null;
                }
                if (bytes != null)
                {
                    list.AddRange(bytes);
                }
                list.AddRange(Encoding.Unicode.GetBytes(assemblyName.Name));
                int token = GetToken(typeof(Friendly));
                int b = TokenA.Compute();
                // Interleaves the eight bytes: token bytes at even positions (shifts 24, 8, 16, 0)
                // and b bytes at odd positions (16, 0, 8, 24). A token of 0x02000005 adds 02, 00,
                // 00, 05 at positions 0, 2, 4 and 6.
                list.Add((byte)(token >> 24));
                list.Add((byte)(b >> 16));
                list.Add((byte)(token >> 8));
                list.Add((byte)b);
                list.Add((byte)(token >> 16));
                list.Add((byte)(b >> 8));
                list.Add((byte)token);
                list.Add((byte)(b >> 24));
                int count = list.Count;
                ulong hash = 0;
                // Mixes each byte into a 64-bit hash with add, shift and XOR steps, and zeroes
                // each list entry once it is used.
                for (int i = 0; i != count; i++)
                {
                    hash += list[i];
                    hash += hash << 20;
                    hash ^= hash >> 12;
                    list[i] = 0;
                }
                // Final mixing after all bytes, then a fixed XOR before the value is cached.
                hash += hash << 6;
                hash ^= hash >> 22;
                hash += hash << 30;
                result = (long)hash;
                result ^= 8664431381952981920;
                _fr.Store(result);
            }
            return result;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsTrustedCaller()
    {
        if (!IsCallerInAssembly())
        {
            return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool IsCallerInAssembly()
    {
        System.Diagnostics.StackTrace stackTrace = new StackTrace();
        // Frames 0 to 2 are this method, IsTrustedCaller and the method that called it (GetValue,
        // Load or Store); frame 3 is that method's caller. NoInlining keeps the count stable.
        System.Diagnostics.StackFrame frame = stackTrace.GetFrame(3);
        System.Reflection.MethodBase method = frame == null ? null : frame.GetMethod();
        Type declaringType = method == null ? null : method.DeclaringType;
        // Rejects a caller frame declared on RuntimeMethodHandle, a missing frame, and any type
        // from another assembly.
        if (declaringType == typeof(RuntimeMethodHandle))
        {
            return false;
        }
        if (declaringType == null)
        {
            return false;
        }
        if (declaringType.Assembly != typeof(Friendly).Assembly)
        {
            return false;
        }
        return true;
    }

    private static int GetToken(Type type)
    {
        return type.MetadataToken;
    }

    /// <summary>
    /// Stores one long as two scrambled ints. Store splits the value into low and high halves and
    /// runs 32 keyed rounds. Load runs 32 rounds the opposite way, subtracting where Store adds,
    /// and rejoins y as the high half and z as the low half.
    /// </summary>
    private sealed class FriendlyInternal
    {
        private int _low;
        private int _high;

        internal FriendlyInternal()
        {
            // Called from Friendly's static initializer, so the frame check sees this constructor,
            // whose type is in the same assembly.
            Store(0);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal long Load()
        {
            if (Assembly.GetCallingAssembly() != typeof(FriendlyInternal).Assembly)
            {
                // A caller that fails either check gets a fixed nonzero number instead of the
                // stored value.
                return 2918384;
            }
            if (!IsTrustedCaller())
            {
                return 2918384;
            }
            // The key is rebuilt from constant expressions on each call and zeroed after use, so
            // it is not kept in a field.
            int[] k = new int[4];
            k[3] = unchecked(-~-~-~~-~-1006873001);
            k[1] = unchecked(-~-~-~~-~-~-301769791);
            k[2] = unchecked(-~~-~-~-~-~-1382129596);
            k[0] = unchecked(-~-~-~~-~430929411);
            int z = _low;
            int y = _high;
            int num = unchecked(-~~-(-~-~~1640531528));
            int num2 = unchecked(-~-~-~~-~957401313);
            for (int i = 0; i != 32; i++)
            {
                y -= (z << 4 ^ z >> 5) + z ^ num2 + k[(num2 >> 11) & 3];
                num2 -= num;
                z -= (y << 4 ^ y >> 5) + y ^ num2 + k[num2 & 3];
            }
            for (int j = 0; j != 4; j++)
            {
                k[j] = 0;
            }
            ulong num3 = (uint)y;
            num3 <<= 32;
            num3 |= (uint)z;
            return (long)num3;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal void Store(long value)
        {
            // A caller that fails either check leaves the stored halves unchanged.
            if (Assembly.GetCallingAssembly() != typeof(FriendlyInternal).Assembly)
            {
                return;
            }
            if (!IsTrustedCaller())
            {
                return;
            }
            int[] k = new int[4];
            k[1] = ~unchecked(-~-(-~~-(-~~-301769793)));
            k[0] = unchecked(-~~-(-~-~~-~430929410));
            k[2] = unchecked(-~~-(-~~-~-~-1382129594));
            k[3] = ~unchecked(-(-~~-(-~~-~-1006873004)));
            int num = ~unchecked(-~-(-~~-(-~~1640531525)));
            int num2 = (int)value;
            int num3 = (int)(value >> 32);
            int num4 = 0;
            for (int i = 0; i != 32; i++)
            {
                num2 += (num3 << 4 ^ num3 >> 5) + num3 ^ num4 + k[num4 & 3];
                num4 += num;
                num3 += (num2 << 4 ^ num2 >> 5) + num2 ^ num4 + k[(num4 >> 11) & 3];
            }
            for (int j = 0; j != 4; j++)
            {
                k[j] = 0;
            }
            _low = num2;
            _high = num3;
        }
    }

    private sealed class TokenA
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute()
        {
            return Mix.CombineC(Mix.CombineB(GetToken(typeof(TokenE)), Mix.CombineC(GetToken(typeof(TokenA)), GetToken(typeof(TokenF)))), TokenB.Compute());
        }
    }

    private static class Mix
    {
        /// <summary>
        /// Binary minus binds tighter than ^, so each combiner XORs x with a difference: CombineA
        /// is x ^ (y - constant) and CombineC is x ^ ((y - constant) ^ (x - y)).
        /// </summary>
        internal static int CombineA(int x, int y)
        {
            return x ^ y - ~unchecked(-(-~~-~-~-2043648140));
        }

        internal static int CombineB(int x, int y)
        {
            return unchecked(x - ~-(-~~-~-~1866518482) ^ y + -~~-~-~-(-~~1402500801));
        }

        internal static int CombineC(int x, int y)
        {
            return x ^ (y - unchecked(-~-~-~~-~516693697) ^ x - y);
        }
    }

    private sealed class TokenB
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute()
        {
            return Mix.CombineA(GetToken(typeof(TokenB)), Mix.CombineC(Mix.CombineB(GetToken(typeof(TokenF)), GetToken(typeof(TokenA))), Mix.CombineC(GetToken(typeof(TokenD)) ^ unchecked(-~-~-~~-~1379480839), TokenF.Compute())));
        }
    }

    private sealed class TokenC
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute()
        {
            // The recursion bottoms out here: TokenC uses only metadata tokens. E calls C, D calls
            // E, F calls D and E, B calls F, and A calls B, with no cycle.
            return Mix.CombineC(GetToken(typeof(TokenC)), Mix.CombineA(GetToken(typeof(TokenA)), Mix.CombineB(GetToken(typeof(TokenE)), Mix.CombineC(GetToken(typeof(TokenD)), Mix.CombineA(GetToken(typeof(TokenF)), GetToken(typeof(TokenB)))))));
        }
    }

    private sealed class TokenD
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute()
        {
            return unchecked(Mix.CombineC(Mix.CombineA(TokenE.Compute() ^ ~-~-(-~~-~-527758449), GetToken(typeof(TokenC))), Mix.CombineB(GetToken(typeof(TokenA)) ^ GetToken(typeof(TokenB)), -~~-~-~-~241879859)));
        }
    }

    private sealed class TokenE
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute()
        {
            return Mix.CombineA(GetToken(typeof(TokenD)), GetToken(typeof(TokenC)) ^ Mix.CombineB(GetToken(typeof(TokenE)), Mix.CombineC(GetToken(typeof(TokenB)), TokenC.Compute())));
        }
    }

    private sealed class TokenF
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int Compute()
        {
            return Mix.CombineB(Mix.CombineB(TokenD.Compute(), Mix.CombineA(GetToken(typeof(TokenF)), TokenE.Compute())), GetToken(typeof(TokenB)));
        }
    }
}
