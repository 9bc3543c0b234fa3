/*
 * Binds the native device library through P/Invoke and exposes each entry point as a static method
 * keyed by serial number. Every public wrapper holds one static lock for the whole native call, so
 * calls are serialized across all threads and all devices. The wrapper then hands the returned
 * status code to ThrowException, which returns on zero and otherwise throws. Out and ref values
 * are filled by the native call before the code is checked, so on failure the caller gets an
 * exception instead of usable results.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace SyvaRex {
    public class ADM24Driver {
        // アンマネージドライブラリ
        const string DLL_FILE_NAME = @"BRAVETO0224ADM.dll";

        /// <summary>
        /// Strings are marshalled with DllImport's default character set, and each import returns a
        /// status code that the wrappers decode with ThrowException.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Connect(string SerialNumber);

        /// <summary>
        /// EntryPoint maps the native name to this managed name; Close calls it under the lock.
        /// </summary>
        [DllImport(DLL_FILE_NAME, EntryPoint = "BRAVETO0224ADM_DisConnect")]
        public static extern UInt32 _DisConnect(string SerialNumber);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Calib_Val(string SerialNumber, Byte Ch, Int32[] Offset, Double[] Lsbv);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Dio_In(string sn, out byte InData);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Dio_Out(string sn, byte OutData);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_SyncMode(string sn, byte Mode);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_SyncAdj(string sn, byte Com);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Ad_Sample(string sn, Int32[] Data);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Ad_IntClock(string sn, byte Sel, UInt32 ClkDiv, byte Filter);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Ad_Input(string sn, byte Ch, byte Sens, byte Couple, byte Gain);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Ad_InputChk(string sn, byte Ch, out byte Sens, out byte Couple, out byte Gain);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Smpl_TrgLevel(string sn, byte Select, byte AinSel, Int32 Level1, Int32 Level2);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Smpl_Start(string sn, UInt32 PreTrgLen, byte SampleChSel);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Smpl_Stop(string sn);

        /// <summary>
        /// Status and DataLen are filled by the native call; ADM24 reads data only when Status is 3
        /// or more and sizes the read from DataLen.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Smpl_Status(string sn, byte Ch, out byte Status, out UInt32 DataLen);

        /// <summary>
        /// Data is passed as a pointer to the managed array; ADM24 passes DataLen in as the count
        /// it wants, never more than its array length, and treats the value left here as the number
        /// of samples to copy.
        /// </summary>
        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Smpl_Data(string sn, byte Ch, Int32[] Data, ref UInt32 DataLen);

        [DllImport(DLL_FILE_NAME)]
        private static extern UInt32 BRAVETO0224ADM_Smpl_SoftTrigger(string sn);

        /// <summary>
        /// Single lock shared by all wrappers; because it is static, calls for different serial
        /// numbers also wait on each other.
        /// </summary>
        private static Object lockobj = new Object();

        /// <summary>
        /// Code mapping: 0 returns; 1 and any code above 8 throw ArgumentException; 2 to 8 throw
        /// IOException with a message per code. ADM24.Stop relies on exactly these two exception
        /// types when it ignores a failing stop.
        /// </summary>
        private static void ThrowException(UInt32 errCode) {
            switch (errCode) {
            case 0:
                return;
            case 1:
                throw new ArgumentException("引数が不正です");
            case 2:
                throw new System.IO.IOException("接続されていません");
            case 3:
                throw new System.IO.IOException("接続されている台数が多すぎます");
            case 4:
                throw new System.IO.IOException("デバイスがみつかりません");
            case 5:
                throw new System.IO.IOException("デバイスは接続されていません");
            case 6:
                throw new System.IO.IOException("USB通信エラーです");
            case 7:
                throw new System.IO.IOException("デバイスは接続されています");
            case 8:
                throw new System.IO.IOException("サンプリング動作中です");
            default:
                throw new ArgumentException("不明なエラーが発生しました．");
            }
        }

        // 使用を許可された関数を通じてのみ使用しないと，並行実行するとおかしくなるかもしれないので
        public static void Open(string sn) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Connect(sn));
            }
        }

        public static void Close(string sn) {
            lock (lockobj) {
                ThrowException(_DisConnect(sn));
            }
        }

        /// <summary>
        /// Offset and Lsbv are caller-allocated arrays handed to the native call; their sizes are
        /// not checked here.
        /// </summary>
        public static void Calib_Val(string sn, byte Ch, Int32[] Offset, Double[] Lsbv) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Calib_Val(sn, Ch, Offset, Lsbv));
            }
        }

        public static void Dio_Read(string sn, out byte InData) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Dio_In(sn, out InData));
            }
        }

        public static void Dio_Write(string sn, byte InData) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Dio_Out(sn, InData));
            }
        }

        public static void SyncMode(string sn, byte Mode) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_SyncMode(sn, Mode));
            }
        }

        public static void SyncAdj(string sn, byte Com) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_SyncAdj(sn, Com));
            }
        }

        public static void Ad_Sample(string sn, Int32[] Data) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Ad_Sample(sn, Data));
            }
        }

        public static void Ad_IntClock(string sn, byte Sel, UInt32 ClkDiv, byte Filter) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Ad_IntClock(sn, Sel, ClkDiv, Filter));
            }
        }

        public static void Ad_Input(string sn, byte Ch, byte Sens, byte Couple, byte Gain) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Ad_Input(sn, Ch, Sens, Couple, Gain));
            }
        }

        /// <summary>
        /// ADM24.Ad_Input_set uses this to skip a write when the channel already has the requested
        /// values.
        /// </summary>
        public static void Ad_InputChk(string sn, byte Ch, out byte Sens, out byte Couple, out byte Gain) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Ad_InputChk(sn, Ch, out Sens, out Couple, out Gain));
            }
        }

        public static void Smpl_TrgLevel(string sn, byte Select, byte AinSel, Int32 Level1, Int32 Level2) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Smpl_TrgLevel(sn, Select, AinSel, Level1, Level2));
            }
        }

        public static void Smpl_Start(string sn, UInt32 PreTrgLen, byte SampleChSel) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Smpl_Start(sn, PreTrgLen, SampleChSel));
            }
        }

        /// <summary>
        /// ADM24 calls this before each setup and from Stop.
        /// </summary>
        public static void Smpl_Stop(string sn) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Smpl_Stop(sn));
            }
        }

        public static void Smpl_Status(string sn, byte Ch, out byte Status, out UInt32 DataLen) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Smpl_Status(sn, Ch, out Status, out DataLen));
            }
        }

        /// <summary>
        /// Holding the lock across the copy keeps another thread's status query from running
        /// between this read and its length update.
        /// </summary>
        public static void Smpl_Data(string sn, byte Ch, Int32[] Data, ref UInt32 DataLen) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Smpl_Data(sn, Ch, Data, ref DataLen));
            }
        }

        public static void Smpl_SoftTrigger(string sn) {
            lock (lockobj) {
                ThrowException(BRAVETO0224ADM_Smpl_SoftTrigger(sn));
            }
        }
    }
}
