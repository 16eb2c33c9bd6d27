/*
 * Serializes a transition effect's adjustable values: duration for timed transitions, angle and
 * fade amount for wipes, and angle for slides. Each type test runs on its own, so a transition
 * matching several types stores each matching set. CopyTo likewise applies values only to the
 * types the destination matches.
 */
using OblaRo.Drawing.Effects;

namespace OblaRo.Dto;

[System.Xml.Serialization.XmlType("Transition")]
public class TransitionDto : CreateableDto<Transition>
{
        public TransitionDto() : base("Transition")
    {
    }

    public TransitionDto(global::OblaRo.Drawing.Effects.Transition s) : base(s, "Transition")
    {
        if (s is TimedTransition t)
        {
            // Duration is stored as total seconds, so 1.5 s becomes 1.5, and CopyTo rebuilds it
            // with TimeSpan.FromSeconds.
            DurationInSeconds = Dto.Create(t.Duration.TotalSeconds);
        }

        if (s is WipeTransition w)
        {
            Angle = Dto.Create(w.Angle);
            FadeAmount = Dto.Create(w.FadeAmount);
        }

        if (s is SlideTransition sl)
        {
            // Wipe and slide transitions share the single Angle property.
            Angle = Dto.Create(sl.Angle);
        }
    }

    public override void CopyTo(Transition destination, bool deepCopy = false)
    {
        if (destination is TimedTransition t && DurationInSeconds.TryGetValue(out double duration))
            t.Duration = TimeSpan.FromSeconds(duration);

        if (destination is WipeTransition w)
        {
            if (Angle.TryGetValue(out float a1))
                w.Angle = a1;

            if (FadeAmount.TryGetValue(out float fa))
                w.FadeAmount = fa;
        }

        if (destination is SlideTransition s && Angle.TryGetValue(out float a2))
            s.Angle = a2;
    }

    public ValueDto<double> DurationInSeconds
    {
        get;
        set;
    }

    public ValueDto<float> Angle
    {
        get;
        set;
    }

    public ValueDto<float> FadeAmount
    {
        get;
        set;
    }
}
