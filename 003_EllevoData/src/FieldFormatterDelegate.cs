using QuadeRex.Collections;
using QuadeRex.Extensions;

namespace Ellevo.Data
{
}
