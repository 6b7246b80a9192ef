namespace WuwaResourcePacks
{
    // the four stock carry items; the value also orders their art loading.
    internal enum PackKind
    {
        Ammo,
        Medical,
        Tool,
        Disinfection,
    }

    // how an item is shown: held in first person, held by a character, lying in the world, or as
    // the drop preview of the third party mod.
    internal enum ItemMode
    {
        FirstPerson,
        ThirdPerson,
        World,
        Ghost,
    }
}
