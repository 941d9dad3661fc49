using System.Runtime.InteropServices;

namespace Quasavia
{
    /// <summary>
    /// Aree dati con cui il client comunica con il modulo MobiFlight WASM.
    /// </summary>
    public enum ClientDataIdDatalink : uint
    {
        /// <summary>
        /// Client data area IDs; these must match the numbers used by the WASM module on the other
        /// side.
        /// </summary>
        ComandiMobiFlight = 6000,
        RisposteMobiFlight = 6001,
        ComandiClient = 6002,
        RisposteClient = 6003,
        LVarsClient = 6004,
        /// <summary>
        /// PMDG control area uses 6010, apart from the 600x datalink block.
        /// </summary>
        ControlloPmdg = 6010,
    }

    /// <summary>
    /// Definizioni dati usate da SimConnect_SetClientData.
    /// </summary>
    public enum ClientDataDefinitionIdDatalink : uint
    {
        /// <summary>
        /// Definition IDs sit in the 61xx range and request IDs in 62xx, so the three kinds never
        /// overlap.
        /// </summary>
        StringaMobiFlight = 6100,
        StringaClient = 6101,
        ControlloPmdg = 6110,
    }

    /// <summary>
    /// Request ID per leggere le risposte inviate dal modulo.
    /// </summary>
    public enum ClientDataRequestIdDatalink : uint
    {
        RisposteMobiFlight = 6200,
        RisposteClient = 6201,
    }

    /// <summary>
    /// Struttura passiva per ClientData PMDG.
    /// In C/C++ corrisponde a:
    ///
    /// #pragma pack(push, 1)
    /// typedef struct PmdgControlEvent
    /// {
    ///     unsigned long evento;
    ///     unsigned long parametro;
    /// } PMDG_CONTROL_DATA_BLOCK;
    /// #pragma pack(pop)
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ControlloPmdg
    {
        /// <summary>
        /// Pack = 1 with two uints gives an 8-byte block; the field order must stay as in the C
        /// struct above.
        /// </summary>
        public uint Evento;
        public uint Parametro;
    }

    /// <summary>
    /// Tells how to read the spoiler lever value, which differs between aircraft models.
    /// </summary>
    public enum CodificaLevaSpoiler
    {
        /// <summary>Valore in percentuale. Default per tutti gli altri velivoli.</summary>
        Percentuale = 0,
        /// <summary>Valore = indice della posizione della leva (-2=null, -1=ARM, 0+=FLT).</summary>
        FenixDetent = 1,
        /// <summary>Valore normalizzato in [0..1].</summary>
        Normalizzata01 = 2,
    }
}
