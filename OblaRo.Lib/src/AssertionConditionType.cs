/*
 * Declares four assertion condition kinds, with IS_TRUE as the zero value.
 */
using OblaRo.Collections;
using OblaRo.Extensions;
using OblaRo.Services;

namespace OblaRo;

public enum AssertionConditionType
{
    IS_TRUE,

    IS_FALSE,

    IS_NULL,

    IS_NOT_NULL
}
