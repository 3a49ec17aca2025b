namespace Launcher.Modeles;

/// <summary>
/// Numéro de version au format trois parties <c>MAJEURE.MINEURE.CORRECTIF</c> (ex. <c>2026.5.2</c>),
/// comparable, pour décider s'il y a une mise à jour à proposer.
/// </summary>
/// <remarks>
/// Les composantes sont comparées numériquement (pas comme texte) : <c>1.2.10</c> &gt; <c>1.2.9</c>.
/// </remarks>
public sealed class NumeroVersion : IComparable<NumeroVersion>
{
    /// <summary>Composante majeure.</summary>
    public int Majeure { get; }
    /// <summary>Composante mineure.</summary>
    public int Mineure { get; }
    /// <summary>Composante correctif.</summary>
    public int Correctif { get; }

    public NumeroVersion(int majeure, int mineure, int correctif)
    {
        // Zero is accepted; the exception always names majeure, whichever component is negative.
        if (majeure < 0 || mineure < 0 || correctif < 0)
            throw new ArgumentOutOfRangeException(nameof(majeure), "Un numéro de version est positif.");
        Majeure = majeure;
        Mineure = mineure;
        Correctif = correctif;
    }

    /// <summary>Interprète <c>M.m.c</c> ; renvoie <c>false</c> si le texte est illisible.</summary>
    /// <returns><c>true</c> si la conversion a réussi.</returns>
    public static bool TryParse(string? texte, out NumeroVersion? version)
    {
        // version stays null on every false return.
        version = null;
        if (string.IsNullOrWhiteSpace(texte)) return false;

        var morceaux = texte.Trim().Split('.');
        if (morceaux.Length != 3) return false;

        var nombres = new int[3];
        // Rejecting negatives here keeps the constructor below from throwing, so TryParse reports
        // failure only through false.
        for (var i = 0; i < 3; i++)
            if (!int.TryParse(morceaux[i], out nombres[i]) || nombres[i] < 0) return false;

        version = new NumeroVersion(nombres[0], nombres[1], nombres[2]);
        return true;
    }

    /// <summary>Interprète <c>M.m.c</c> et lève <see cref="FormatException"/> sinon.</summary>
    public static NumeroVersion Parse(string? texte) =>
        TryParse(texte, out var v) ? v! : throw new FormatException($"Numéro de version invalide : « {texte} »");

    /// <inheritdoc />
    public int CompareTo(NumeroVersion? autre)
    {
        // Any version sorts after null.
        if (autre is null) return 1;
        // Earlier components decide first: 2.0.0 > 1.9.99, and 1.2.10 > 1.2.9 because parts
        // compare as numbers.
        if (Majeure != autre.Majeure) return Majeure.CompareTo(autre.Majeure);
        if (Mineure != autre.Mineure) return Mineure.CompareTo(autre.Mineure);
        return Correctif.CompareTo(autre.Correctif);
    }

    /// <summary><paramref name="a"/> est-elle strictement plus récente que <paramref name="b"/> ?</summary>
    public static bool operator >(NumeroVersion a, NumeroVersion b) => a.CompareTo(b) > 0;
    /// <summary><paramref name="a"/> est-elle strictement plus ancienne que <paramref name="b"/> ?</summary>
    public static bool operator <(NumeroVersion a, NumeroVersion b) => a.CompareTo(b) < 0;

    /// <inheritdoc />
    public override bool Equals(object? obj) => obj is NumeroVersion v && CompareTo(v) == 0;

    /// <inheritdoc />
    public override int GetHashCode() => HashCode.Combine(Majeure, Mineure, Correctif);

    /// <inheritdoc />
    public override string ToString() => $"{Majeure}.{Mineure}.{Correctif}";
}
