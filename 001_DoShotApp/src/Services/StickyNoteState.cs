/*
 * Declares the two sticky note states, Active and Archived.
 */
namespace DoShot.App.Services;

public enum StickyNoteState
{
    Active,
    Archived
}
