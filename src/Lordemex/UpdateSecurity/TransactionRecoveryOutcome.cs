/*
 * Declares five named outcomes of transaction recovery, with None as the default value.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lordemex.UpdateSecurity;

public enum TransactionRecoveryOutcome
{
    None,
    CleanedCommitted,
    CompletedPrepared,
    RolledBackToBackup,
    OriginalIntact,
}
