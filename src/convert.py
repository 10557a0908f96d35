"""Writes the first page of a PDF as a PNG, for the LVTN selector view.

The view runs it in its working directory as
    python convert.py --file "<pdf>" --name "<png>"
and then loads the PNG from there.
"""
import argparse

import fitz

# 200 dpi turns a Letter page (612x792 pt) into 1700x2200 pixels. A zoom matrix is used rather
# than get_pixmap(dpi=200), which would mark the PNG 200 dpi: WPF would then size the bitmap in
# 1/96 inch units and the magnifier would crop the wrong region.
ZOOM = 200 / 72


def main():
    parser = argparse.ArgumentParser(description="Render the first page of a PDF as a PNG.")
    parser.add_argument("--file", required=True, help="the PDF to convert")
    parser.add_argument("--name", required=True, help="the PNG to write")
    args = parser.parse_args()

    with fitz.open(args.file) as doc:
        pix = doc[0].get_pixmap(matrix=fitz.Matrix(ZOOM, ZOOM))
        pix.save(args.name)


if __name__ == "__main__":
    main()
