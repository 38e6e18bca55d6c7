using QuadeRex.Collections;

namespace Ellevo.Data
{
}
