namespace Data.User
{
    // Paid level: granted when UserProfile.stufe is at least the value.
    public enum UserPermission
    {
        ScrubHangars = 1,
        CAD = 2,
        TruTow = 3,
        TruView = 4,
        ActiveCampus = 5,
    }

    // Bits of the account's write access.
    public enum WritePermission
    {
        Facilities = 1,
        Obstacles = 2,
        Aircraft = 4,
    }

    // Bits of the account's tab access.
    public enum TabPermission
    {
        Facilities = 1,
    }
}
