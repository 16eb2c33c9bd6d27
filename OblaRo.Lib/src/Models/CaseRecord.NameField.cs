/*
 * Builds a shared Name field descriptor for any ICaseRecord by copying the index and name of
 * Notebook's Name data field and binding it to ICaseRecord.Name.
 */
using System;
using OblaRo.Collections;
using OblaRo.Data;
using OblaRo.Services;

namespace OblaRo.Models
{
    public static class CaseRecord
    {
        static CaseRecord()
        {
            var nameField = Record<Notebook>.DataFields.Find(nameof(Notebook.Name));
            Guard.IsNotNull(nameField, nameof(nameField));
            NameField = new DataField<ICaseRecord, string>(nameField.Index, nameField.Name,
                r => r.Name, (r, v) => r.Name = v);
        }

        public static DataField NameField { get; }
    }
}
