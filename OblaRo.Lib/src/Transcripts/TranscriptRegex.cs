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
    public static Regex BeginsWithQaPrefix() => new(@"^[QA][\.:]\s+.*");

    /// <summary>
    /// Starts with a non-lower case letter, letters, dashes, periods, comma, or whitespace, followed by a colon, and then a non digit character
    /// </summary>
    public static Regex BeginsWithSpeakerIdentifier() => new(@"^[^a-z][A-Za-z\-\.,\s\[\]]+\:[\D].*");

    /// <summary>
    /// Starts with "APPEARANCES" or "APPEARANCE" with optional special characters
    /// </summary>
    public static Regex BeginsWithInaudibleAppearances() => new(@"(?x)
^
\W*\b
A?\s*P\s*P\s*E\s*A\s*R\s*A\s*N\s*C\s*E\s*S
\b\W*
.*
");

    /// <summary>
    /// Starts with "DIRECT EXAMINATION" with optional special characters
    /// </summary>
    public static Regex BeginsWithInaudibleExamination() => new(@"(?x)
^
\W*\b
(D\s*I\s*R\s*E\s*C\s*T\s+)E\s*X\s*A\s*M\s*I\s*N\s*A\s*T\s*I\s*O\s*N
\b\W*
.*
");

    /// <summary>
    /// Starts with the word "PROCEEDINGS" with optional special characters
    /// </summary>
    public static Regex BeginsWithInaudibleProceedings() => new(@"(?x)
^
\W*\b
P\s*R\s*O\s*C\s*E\s*E\s*D\s*I\s*N\s*G\s*S
\b\W*
.*
");

    /// <summary>
    /// Starts with the word "EXHIBITS" with optional special characters
    /// </summary>
    public static Regex BeginsWithInaudibleExhibits() => new(@"(?x)
^
\W*\b
E\s*X\s*H\s*I\s*B\s*I\s*T\s*S
\b\W*
.*
");

    /// <summary>
    /// Starts with the word "ERRATA" with optional special characters
    /// </summary>
    public static Regex BeginsWithInaudibleErrata() => new(@"(?x)
^
\W*\b
E\s*R\s*R\s*A\s*T\s*A
\b\W*
.*
");

    /// <summary>
    /// Starts with Parenthesis and contains recess or recesses or break or breaks or off record
    /// </summary>
    public static Regex BeginsWithInaudibleRecessTaken() => new(@"(?ix)
^
\(
(?![^)]*\bdiscussions?\b)
[^)]*
\b(?:recess|break|off(?:\s+the)?\s+(?:record|video(?:\s+record)?))
[^)]*
\)
.*");

	/// <summary>
	/// The line is a questions by line
	/// </summary>
	public static Regex BeginsWithQuestionsBy() => new(@"(?x)
^
(?:QUESTIONS\s+BY\s+)
(?!(?:[^:\p{Ll}]*\p{Ll}){4})(?:\p{L}[\p{L}\p{M}\.'\-]*(?:\s+\p{L}[\p{L}\p{M}\.'\-]*)*):
.*");

	/// <summary>
	/// Starts with parenthesis with optional leading THE followed by "WITNESS" somewhere and then "EXCUSED" some where
	/// </summary>
	public static Regex BeginsWithInaudibleWitnessExcused() => new(@"(?ix)
^   
\(
(?=[^)]*\b(the\s+|this\s+)?WITNESS\b.*\bEXCUSED\b.*[^)]*\))
.*");

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains 'on record' or 'on video record'
    /// </summary>
    public static Regex BeginsWithDepoOnRecord() => new(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?:(?!\bOFF(?:\s+THE)?\s+(?:VIDEO\s+)?RECORD\b).)*?
(?<!\bBACK\s+)
\bON(?:\s+THE)?\s+(?:RECORD|VIDEO\s+RECORD|VIDEO|(?:VIDEO\s*)?CAMERA)\b
.*");

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains todays deposition of* in the matter*
    /// </summary>
    public static Regex BeginsWithDepoTakenInTheMatter() => new(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?=.*?\bTODAY\b)
.*?
\bdeposition\sof\b
.*?
\bin\s+the\s+(case|matter)\s+of\b
.*");

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains off record or off video record
    /// </summary>
    public static Regex BeginsWithDepoOffRecord() => new(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
.*
\b(OFF\s(THE\s)?(RECORD|VIDEO\sRECORD|VIDEO|(VIDEO\s*)?CAMERA))\b
.*");

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains deposition or testimonsy and is only valid when
    /// it contains the nouns: conclude, concludes, concluded, end, ends, ended
    /// </summary>
    public static Regex BeginsWithDepoConcluded() => new(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?=.*\b(?:conclude[sd]?|adjourn(?:ed|s)?|end(ed|s)?)\b)
(?=.*\b(?:video\s+)?
(deposition|testimony)\b)
.*");

    /// <summary>
    /// Starts with parenthesis and contains deposition or testimonsy and is only valid when
    /// it contains the nouns: conclude, concludes, concluded, end, ends, ended
    /// </summary>
    public static Regex BeginsWithInaudibleDepoConcluded() => new(@"(?ix)
^   
\(
(?=[^)]*\b(the\s+|this\s+)?(?:video\s+)?(deposition|testimony)\b)
(?=[^)]*\b(?:has\s+|is\s+|this\s+)?\b(conclude[sd]?|end(ed|s)?)\b)
[^)]*
\)
.*");

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains 'on record' or 'on video record'
    /// </summary>
    public static Regex BeginsWithSegmentOnRecord() => new(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
(?:(?!\bOFF(?:\s+THE)?\s+(?:VIDEO\s+)?RECORD\b).)*?
\bON(?:\s+THE)?\s+(?:RECORD|VIDEO\s+RECORD|VIDEO|(VIDEO\s*)?CAMERA)\b
.*");

    /// <summary>
    /// Starts with an indicator prefix (OPERATOR, TECHNICIAN, etc) and
    /// contains off record or off video record
    /// </summary>
    public static Regex BeginsWithSegmentOffRecord() => new(@"(?x)
^
(?:THE\s+)?
(?:VIDEOGRAPHER|OPERATOR|REPORTER|VIDEO(?:\s?TAPE)?\s(?:TECHNICIAN|OPERATOR|SPECIALIST)):
(?i)
.*
\b(OFF\s(THE\s)?(RECORD|VIDEO\sRECORD|VIDEO|(VIDEO\s*)?CAMERA))\b
.*");

	/// <summary>
	/// Starts with any 5 consecutive inaudible wildcards (including whitespace)
	/// such as 1 2 3 4 5 or dot . dot . dot . dot . dot
	/// </summary>
	public static Regex HasTooManyConsecutiveInaudibleCharacters() => new(@".*(?:\s{5,}|\.{5,}).*");

	/// <summary>
	/// Contains an underscore, or quite, or angle brackets
	/// </summary>
	public static Regex HasInaudiblePunctuation() => new(@".*([__]|[<>])+.*");

	/// <summary>
	/// Contains stipulations someplace in the string
	/// </summary>
	public static Regex HasStipulations() => new(@"(?i).*\bS\s*T\s*I\s*P\s*U\s*L\s*A\s*T\s*I\s*O\s*N\s*S\b.*");

	/// <summary>
	/// Starts with letters, periods, comma, or whitespace, followed by a colon to the end of the string
	/// </summary>
	public static Regex IsSpeakerIdentifierOnly() => new(@"^[^a-z][A-Za-z\-\.,\s\[\]]+\:\s*$");

	/// <summary>
	/// Contains only these characters: / \ - * . : ^ | $ % _ = + #
	/// </summary>
	public static Regex IsPunctuationOnly() => new(@"^[/\\\-\*\.\:\^\|\$%_=+#\s]*[/\\\-\*\.\:\^\|\$%_=+#]+[/\\\-\*\.\:\^\|\$%_=+#\s]*$");

	/// <summary>
	/// Contains only all caps and spaces
	/// </summary>
	public static Regex IsAllCapsNoPunctuation() => new(@"^[A-Z&,\s]+$");

	/// <summary>
	/// Starts with optional whitespace followed immediately by FURTHER DEPONENT SAITH NOT
	/// and ends immediately with optional whitespace after that - case sensitive
	/// </summary>
	public static Regex IsInaudibleFurtherDeponentSaithNot() => new(@"(?x)
^
\W*\b
FURTHER\s+DEPONENT\s+SAITH\s+NOT
\b\W*
$");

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
	public static Regex IsSwearingIn() => new(@"(?x)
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
$");
}
