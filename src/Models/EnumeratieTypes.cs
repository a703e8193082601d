/*
 * Option sets for clients, intake questions and forms, and reference resources; default numbering
 * makes each first member the default value.
 */
namespace ValvoVio.Models;

public enum ClientPronoun
{
    Masculine,
    Feminine,
    Neutral,
}

public enum ClientTrajectoryStatus
{
    Active,
    Paused,
    Completed,
}

public enum IntakeQuestionType
{
    ShortText,
    LongText,
    YesNo,
    SingleChoice,
    Number,
    Scale,
    Date,
}

public enum IntakeStatus
{
    Draft,
    Completed,
}

public enum NaslagBookKind
{
    Sources,
}

public enum NaslagResourceKind
{
    Website,
    Text,
    Audio,
    Video,
}

public enum NaslagResourceStorage
{
    Online,
    Imported,
}
