using OpenCvSharp;

namespace OmrGrader.Core.Imaging;

/// <summary>
/// تعديل الإضاءة بقَسمة الصورة على خلفيتها المحسوبة بإغلاق مورفولوجي واسع.
/// ليس CLAHE: المطلوب زوال الظلال لا تمييز الخطوط عن الورق — القسمة تُبقي
/// الخطّ مظلمًا وتجعل الورق أبيض، فيزول التدرّج.
/// </summary>
public static class Illumination
{
    /// <param name="kernel">
    /// نواة الإغلاق؛ يجب أن تكون أوسع من أيّ خطّ حتى يختفي الخطّ من الخلفية.
    /// </param>
    public static Mat Normalize(Mat gray, int kernel)
    {
        // ORing with 1 forces an odd size, and the floor is 3. For example, 40 becomes 41, and 0
        // becomes 3.
        kernel = Math.Max(3, kernel | 1);
        using var background = new Mat();
        using var se = Cv2.GetStructuringElement(MorphShapes.Rect, new Size(kernel, kernel));
        Cv2.MorphologyEx(gray, background, MorphTypes.Close, se); // إغلاق يمحو الخطوط المظلمة ⇒ خلفية الورق
        // Smooths the blocky steps left by the rectangular closing before dividing. Sigma is a
        // quarter of the kernel, e.g. 41 gives 10.25.
        Cv2.GaussianBlur(background, background, new Size(0, 0), kernel / 4.0);
        var result = new Mat();
        Cv2.Divide(gray, background, result, 255); // > 255 تُقصّ وصولًا إلى بياض الورق النقي
        return result;
    }
}
