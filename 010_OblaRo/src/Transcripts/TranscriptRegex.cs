using System.Text.RegularExpressions;

namespace OblaRo.Transcripts;

/// <summary>
/// A set of regular expressions for matching strings
/// </summary>
public static partial class TranscriptRegex
{
    /// <summary>
    /// Starts with "Q." or "A." or "Q:" or "A:" as well as leading whitespace
    /// </summary>
    [GeneratedRegex(@"^[QA][\.:]\s+.*")]
    public static partial Regex BeginsWithQaPrefix();

    /// <summary>
    /// Starts with a non-lower case letter, letters, dashes, periods, comma, or whitespace, followed by a colon, and then a non digit character
    /// </summary>
    [GeneratedRegex(@"^[^a-z][A-Za-z\-\.,\s\[\]]+\:[\D].*")]
    public static partial Regex BeginsWithSpeakerIdentifier();

    /// <summary>
    /// Starts with "APPEARANCES" or "APPEARANCE" with optional special characters
    /// </summary>
    [GeneratedRegex(@"(?x)
^
\W*\b
A?\s*P\s*P\s*E\s*A\s*R\s*A\s*N\s*C\s*E\s*S
\b\W*
.*
")]
    public static partial Regex BeginsWithInaudibleAppearances();

    /// <summary>
    /// Starts with "DIRECT EXAMINATION" with optional special characters
    /// </summary>
    [GeneratedRegex(@"(?x)
^
\W*\b
(D\s*I\s*R\s*E\s*C\s*T\s+)E\s*X\s*A\s*M\s*I\s*N\s*A\s*T\s*I\s*O\s*N
\b\W*
.*
")]
    public static partial Regex BeginsWithInaudibleExamination();

    /// <summary>
    /// Starts with the word "PROCEEDINGS" with optional special characters
    /// </summary>
    [GeneratedRegex(@"(?x)
^
\W*\b
P\s*R\s*O\s*C\s*E\s*E\s*D\s*I\s*N\s*G\s*S
\b\W*
.*
")]
    public static partial Regex BeginsWithInaudibleProceedings();

    /// <summary>
    /// Starts with the word "EXHIBITS" with optional special characters
    /// </summary>
    [GeneratedRegex(@"(?x)
^
\W*\b
E\s*X\s*H\s*I\s*B\s*I\s*T\s*S
\b\W*
.*
")]
    public static partial Regex BeginsWithInaudibleExhibits();

    /// <summary>
    /// Starts with the word "ERRATA" with optional special characters
    /// </summary>
    [GeneratedRegex(@"(?x)
^
\W*\b
E\s*R\s*R\s*A\s*T\s*A
\b\W*
.*
")]
    public static partial Regex BeginsWithInaudibleErrata();

    /// <summary>
    /// Starts with Parenthesis and contains recess or recesses or break or breaks or off record
    /// </summary>
    [GeneratedRegex(@"(?ix)
^
\(
(?![^)]*\bdiscussions?\b)
[^)]*
\b(?:recess|break|off(?:\s+the)?\s+(?:record|video(?:\s+record)?))
[^)]*
\)
.*")]
    public static partial Regex BeginsWithInaudibleRecessTaken();

	/// <summary>
	/// The line is a questions by line
	/// </summary>
	[GeneratedRegex(@"(?x)
^
(?:QUESTIONS\s+BY\s+)
(?!(?:[^:\p{Ll}]*\p{Ll}){4})(?:\p{L}[\p{L}\p{M}\.'\-]*(?:\s+\p{L}[\p{L}\p{M}\.'\-]*)*):
.*")]
	public static partial Regex BeginsWithQuestionsBy();

	/// <summary>
	/// Starts with parenthesis with optional leading THE followed by "WITNESS" somewhere and then "EXCUSED" some where
	/// </summary>
	[GeneratedRegex(@"(?ix)
^   
\(
(?=[^)]*\b(the\s+|this\s+)?WITNESS\b.*\bEXCUSED\b.*[^)]*\))
.*")]
    public static partial Regex BeginsWithInaudibleWitnessExcused();

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains 'on record' or 'on video record'
    /// </summary>
    [GeneratedRegex(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?:(?!\bOFF(?:\s+THE)?\s+(?:VIDEO\s+)?RECORD\b).)*?
(?<!\bBACK\s+)
\bON(?:\s+THE)?\s+(?:RECORD|VIDEO\s+RECORD|VIDEO|(?:VIDEO\s*)?CAMERA)\b
.*")]
    public static partial Regex BeginsWithDepoOnRecord();

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains todays deposition of* in the matter*
    /// </summary>
    [GeneratedRegex(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?=\bTODAY\b)
.*?
\bdeposition\sof\b
.*?
\bin\s+the\s+(case|matter)\s+of\b
.*")]
    public static partial Regex BeginsWithDepoTakenInTheMatter();

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains off record or off video record
    /// </summary>
    [GeneratedRegex(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
.*
\b(OFF\s(THE\s)?(RECORD|VIDEO\sRECORD|VIDEO|(VIDEO\s*)?CAMERA))\b
.*")]
    public static partial Regex BeginsWithDepoOffRecord();

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains deposition or testimonsy and is only valid when
    /// it contains the nouns: conclude, concludes, concluded, end, ends, ended
    /// </summary>
    [GeneratedRegex(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?=.*\b(?:conclude[sd]?|adjourn(?:ed|s)?|end(ed|s)?)\b)
(?=.*\b(?:video\s+)?
(deposition|testimony)\b)
.*")]
    public static partial Regex BeginsWithDepoConcluded();

    /// <summary>
    /// Starts with parenthesis and contains deposition or testimonsy and is only valid when
    /// it contains the nouns: conclude, concludes, concluded, end, ends, ended
    /// </summary>
    [GeneratedRegex(@"(?ix)
^   
\(
(?=[^)]*\b(the\s+|this\s+)?(?:video\s+)?(deposition|testimony)\b)
(?=[^)]*\b(?:has\s+|is\s+|this\s+)?\b(conclude[sd]?|end(ed|s)?)\b)
[^)]*
\)
.*")]
    public static partial Regex BeginsWithInaudibleDepoConcluded();

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains 'on record' or 'on video record'
    /// </summary>
    [GeneratedRegex(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?:(?!\bOFF(?:\s+THE)?\s+(?:VIDEO\s+)?RECORD\b).)*?
\bON(?:\s+THE)?\s+(?:RECORD|VIDEO\s+RECORD|VIDEO|(VIDEO\s*)?CAMERA)\b
.*")]
    public static partial Regex BeginsWithSegmentOnRecord();

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains off record or off video record
    /// </summary>
    [GeneratedRegex(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
.*
\b(OFF\s(THE\s)?(RECORD|VIDEO\sRECORD|VIDEO|(VIDEO\s*)?CAMERA))\b
.*")]
    public static partial Regex BeginsWithSegmentOffRecord();

	/// <summary>
	/// Starts with any 5 consecutive inaudible wildcards (including whitespace)
	/// such as 1 2 3 4 5 or dot . dot . dot . dot . dot
	/// </summary>
	[GeneratedRegex(@".*(?:\s{5,}|\.{5,}).*")]
	public static partial Regex HasTooManyConsecutiveInaudibleCharacters();

	/// <summary>
	/// Contains an underscore, or quite, or angle brackets
	/// </summary>
	[GeneratedRegex(@".*([__]|[<>])+.*")]
	public static partial Regex HasInaudiblePunctuation();

	/// <summary>
	/// Contains stipulations someplace in the string
	/// </summary>
	[GeneratedRegex(@"(?i).*\bS\s*T\s*I\s*P\s*U\s*L\s*A\s*T\s*I\s*O\s*N\s*S\b.*")]
	public static partial Regex HasStipulations();

	/// <summary>
	/// Starts with letters, periods, comma, or whitespace, followed by a colon to the end of the string
	/// </summary>
	[GeneratedRegex(@"^[^a-z][A-Za-z\-\.,\s\[\]]+\:\s*$")]
	public static partial Regex IsSpeakerIdentifierOnly();

	/// <summary>
	/// Contains only these characters: / \ - * . : ^ | $ % _ = + #
	/// </summary>
	[GeneratedRegex(@"^[/\\\-\*\.\:\^\|\$%_=+#\s]*[/\\\-\*\.\:\^\|\$%_=+#]+[/\\\-\*\.\:\^\|\$%_=+#\s]*$")]
	public static partial Regex IsPunctuationOnly();

	/// <summary>
	/// Contains only all caps and spaces
	/// </summary>
	[GeneratedRegex(@"^[A-Z&,\s]+$")]
	public static partial Regex IsAllCapsNoPunctuation();

	/// <summary>
	/// Starts with optional whitespace followed immediately by FURTHER DEPONENT SAITH NOT
	/// and ends immediately with optional whitespace after that - case sensitive
	/// </summary>
	[GeneratedRegex(@"(?x)
^
\W*\b
FURTHER\s+DEPONENT\s+SAITH\s+NOT
\b\W*
$")]
    public static partial Regex IsInaudibleFurtherDeponentSaithNot();

	/// <summary>
	/// Examples of swearing-in language:
	/// and thereupon, 
	/// [WITNESS NAME], called as a witness, having been first duly 
	/// sworn or affirmed, testified as follows:,
	/// [WITNESS NAME], who was duly sworn or affirmed, testifies as 
	/// follows:, 
	/// THE WITNESS: I do, and said,
	/// THE WITNESS: I do.,
	/// [WITNESS NAME], having been first duly sworn or affirmed, testified 
	/// as follows:,
	/// [WITNESS NAME], called as a witness, having been first duly 
	/// [0-9:]+*(sworn|affirmed)*(.|,*beginning at) : and thereupon,
	/// </summary>
	[GeneratedRegex(@"(?x)
^
((A((?i)nd)\s)?((?i)whereupon,s|thereupon,s)(.*:)?)?
[\p{Lu}\-\.,\(\)\s]{6,}.*
(sworn|affirmed)
.*
(testified|testifies|affirmed|affirms|deposes|deposed|deposeth)
(\sand(\ssaid|\ssays|\ssaith))?
((\sin\sreply.*)|(\son\sbehalf.*)|\sunder\soath)?
(,\swas examined.*)?
(\sas\sfollows)?
(,\sbeginning\sat\s[0-9:]+\s((i?)[apm\.]+))?
(:|,\sto[\- ]wit[\.:])
$")]
    public static partial Regex IsSwearingIn();
}
