namespace RuneChart.Core
{
    // Who is asking: nobody known, a viewer with the player token, or the admin.
    internal enum Role
    {
        None,
        Player,
        Admin,
    }
}
