/// <summary>
/// The numbers the code names by index, one value per index, worked out from where each index is
/// used.
/// </summary>
internal static class ArrayLookup
{
    public static int GetInt(int index)
    {
        switch (index)
        {
            case 3: return 1;        // result code of a pager request taken on a connected session
            case 4: return 8;        // id offset in a relay datagram; also an AuthenticationMethods value
            case 5: return 16;       // AuthenticationMethods value
            case 6: return 4;        // StringComparison.Ordinal
            case 7: return 10;       // '\n', queue capacity, short sleep
            case 8: return 0;        // mails per SMTP session, 0 for no limit
            case 9: return -1;       // no thread, no timeout
            case 12: return 1;       // AuthenticationMethods value (default)
            case 13: return 30000;   // SMS send timeout in ms
            case 15: return 0;
            case 20: return 13;      // '\r'
            case 22: return 100;     // reply poll in ms
            case 23: return 512;     // StringBuilder capacity
            case 24: return 1024;    // command buffer
            case 25: return 1000;    // default delay / interval in ms
            case 30: return 23;      // Portech telnet port
            case 32: return 9990;    // relay command port before the settings are read
            case 33: return -2;      // mail result: not sent
            case 34: return 7;       // length of the number marker
            case 35: return 46;      // '.'
            case 38: return 2;       // AuthenticationMethods value
            case 54: return 32;      // ' '
            case 72: return 65000;   // highest extended id before it wraps
            case 73: return 60;      // database timeout in s
            case 79: return 1252;    // code page
            case 81: return 1024;    // HTTP reply buffer
            case 82: return 100;     // ms
            case 85: return 9991;    // GoIP send port
            case 86: return 1000;    // ms
            case 87: return 9998;    // GoIP receive port
            case 88: return 59;      // ';'
            case 89: return 1;       // failure code reported to the page server
            case 90: return 0;       // old mail return code
            case 91: return 50;      // stored mails
            case 98: return 38;      // '&'
            case 99: return 43;      // '+'
            case 100: return 10000;  // HTTP timeout in ms
            case 105: return 44;     // ','
            case 111: return 4;      // AuthenticationMethods value
            case 116: return 0;      // item number deletable when not writable
            case 117: return 100;    // first group class type
            case 118: return 199;    // last group class type
            case 119: return 99999;  // id counter limit
            case 120: return -3;     // mail result: certificate refused
            case 121: return -4;     // mail result: error
            case 130: return 32;     // AuthenticationMethods value
            default: throw new System.ArgumentOutOfRangeException("index");
        }
    }

    public static double GetDouble(int index)
    {
        switch (index)
        {
            case 5: return 1000.0;   // seconds to ms
            case 7: return 3.0;      // configuration reads missed before a source counts as deleted
            case 8: return 0.0;      // expected script result
            case 9: return 60000.0;  // session timer in ms
            case 10: return 30.0;    // session lifetime in minutes
            default: throw new System.ArgumentOutOfRangeException("index");
        }
    }
}
