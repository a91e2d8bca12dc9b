/*
 * Two-value policy enum; ALWAYS is 0 and so the default value.
 */
namespace IBM.Fenmeto
{
    public enum WLAuthorizationPersistencePolicy
    {
        ALWAYS,
        NEVER
    }
}
