namespace DeviceProfiles
{
    using System;

    /// <summary>
    /// Beschreibt ein Geräteprofil einschließlich Rolle, Transaktionsdomäne und Abfrageoptionen.
    /// </summary>
    /// <param name="Id">Interne Kennung des Profils.</param>
    /// <param name="Role">Rolle des Geräts.</param>
    /// <param name="Official">Gibt an, ob das Profil offiziell ist.</param>
    /// <param name="Wired">Gibt an, ob das Gerät kabelgebunden verbunden ist.</param>
    /// <param name="TransactionDomain">Optionale Domäne, die in den oberen drei Bits eines Befehlsbytes steht.</param>
    /// <param name="CanQuery">Gibt an, ob das Gerät abgefragt werden darf.</param>
    /// <param name="UseLegacyReader">Gibt an, ob der ältere Leser verwendet wird.</param>
    /// <param name="AllowExtendedFallback">Gibt an, ob der erweiterte Fallback erlaubt ist.</param>
    /// <param name="Compatibility">Optionale Kompatibilitätsangabe.</param>
    /// <param name="InterfaceNumber">Optionale Schnittstellennummer.</param>
    sealed record DeviceProfile(String Id, DeviceRole2 Role, Boolean Official, Boolean Wired, Byte? TransactionDomain, Boolean CanQuery, Boolean UseLegacyReader, Boolean AllowExtendedFallback, String? Compatibility = null, Int32? InterfaceNumber = null)
    {
        /// <summary>
        /// Prüft, ob die oberen drei Bits des Bytes der Transaktionsdomäne entsprechen.
        /// </summary>
        /// <param name="value">Das zu prüfende Byte.</param>
        /// <returns><c>true</c>, wenn keine Domäne gesetzt ist oder sie übereinstimmt.</returns>
        internal Boolean MatchesDomain(Byte value)
        {
            if (TransactionDomain.HasValue)
            {
                // The domain is compared without shifting, so it must be stored already in the top
                // three bits, such as 0x40 rather than 2. For example, 0x47 & 0xE0 gives 0x40,
                // which matches a domain of 0x40.
                return (value & 0xE0) == TransactionDomain.Value;
            }

            // Without a domain every byte is accepted, so profiles with no domain never filter
            // reports.
            return true;
        }

        /// <summary>
        /// Setzt die Transaktionsdomäne in die oberen drei Bits des Bytes.
        /// </summary>
        /// <param name="value">Das Ausgangsbyte.</param>
        /// <returns>Das Byte mit gesetzter Domäne oder unverändert, wenn keine Domäne gesetzt ist.</returns>
        internal Byte ApplyDomain(Byte value)
        {
            if (!TransactionDomain.HasValue)
            {
                // Without a domain the byte is sent as it is, including its top three bits.
                return value;
            }

            // Only the low five bits of the input survive, and the domain replaces the top three.
            // For example, 0xA5 with domain 0x40 gives 0x45.
            return (Byte)(TransactionDomain.Value | (value & 0x1F));
        }
    }
}
