/*
 * Checks that PasswordUtil.ValidatePass accepts only the exact password a GetHash result came
 * from, case included, even when the stored hash has trailing blanks.
 */
using LogicaDeNegocio;
using Xunit;

public class PasswordTests
{
    [Fact]
    public void ValidatePass_AcceptsItsPasswordOnly()
    {
        string hash = PasswordUtil.GetHash("Clave-123");

        Assert.True(PasswordUtil.ValidatePass("Clave-123", hash));
        Assert.False(PasswordUtil.ValidatePass("clave-123", hash));
    }

    [Fact]
    public void ValidatePass_StoredHashWithTrailingBlanks()
    {
        string stored = PasswordUtil.GetHash("Clave-123") + "    ";

        Assert.True(PasswordUtil.ValidatePass("Clave-123", stored));
        Assert.False(PasswordUtil.ValidatePass("Otra", stored));
    }
}
