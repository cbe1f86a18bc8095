namespace MRemoteWin.Core;

/// <summary>
/// Windows keyboard-layout ids for the RDP request.
/// </summary>
public enum KeyboardLayout : uint
{
    TurkishQ = 0x041F,     // tr
    /// <summary>
    /// Same low word 0x041F as TurkishQ; only the high word 0x0001 differs.
    /// </summary>
    TurkishF = 0x0001041F, // tr, F layout
    UsEnglish = 0x0409,    // en-US
    UkEnglish = 0x0809,    // en-GB
    German = 0x0407,       // de
}
