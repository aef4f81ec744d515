using System.Collections;
using System.Linq;
using System.Resources;
using Xunit;

namespace UVIRSLIDER_Demo.Tests
{
    /// <summary>
    /// UVIndex_Demo shows each UV reading with pack://application:,,,/images/uv_index_graphics/
    /// C_UV01(cmyk).png to C_UV11(cmyk).png; WPF finds them in the assembly's g.resources, under
    /// lower-case names.
    /// </summary>
    public class UVIndexIconResourceTests
    {
        [Fact]
        public void AllElevenIconsAreBuiltIn()
        {
            var assembly = typeof(EvbChangeNotifier).Assembly;
            using (var reader = new ResourceReader(assembly.GetManifestResourceStream("UVIRSLIDER_Demo.g.resources")))
            {
                var names = reader.Cast<DictionaryEntry>().Select(entry => (string)entry.Key).ToList();
                for (int uv_index = 1; uv_index <= 11; uv_index++)
                    Assert.Contains($"images/uv_index_graphics/c_uv{uv_index:00}(cmyk).png", names);
            }
        }
    }
}
