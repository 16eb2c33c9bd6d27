/*
 * A media case record with an optional admission date.
 */
using System;

namespace OblaRo.Models;

public interface IAdmittableRecord : IMediaRecord, ICaseRecord
{
    DateTime? AdmittedOn { get; set; }
}
