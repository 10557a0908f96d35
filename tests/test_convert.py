"""Runs convert.py the way ViewOne.ConvertPDFToImage does and checks the preview it writes."""
import pathlib
import shutil
import subprocess
import sys

import fitz

SCRIPT = pathlib.Path(__file__).resolve().parent.parent / "src" / "convert.py"


def test_first_page_is_written_at_200_dpi_marked_96(tmp_path):
    pdf = tmp_path / "in put" / "two pages.pdf"
    pdf.parent.mkdir()
    with fitz.open() as doc:
        black = dict(color=(0, 0, 0), fill=(0, 0, 0))
        doc.new_page(width=612, height=792).draw_rect(fitz.Rect(0, 0, 72, 72), **black)
        doc.new_page(width=612, height=792).draw_rect(fitz.Rect(540, 720, 612, 792), **black)
        doc.save(str(pdf))
    work = tmp_path / "work"
    work.mkdir()
    shutil.copy(SCRIPT, work)

    subprocess.run([sys.executable, "convert.py", "--file", str(pdf), "--name", "selector_preview.png"],
                   cwd=work, check=True)

    png = fitz.Pixmap(str(work / "selector_preview.png"))
    assert (png.width, png.height) == (1700, 2200)
    assert (png.xres, png.yres) == (96, 96)
    assert png.pixel(100, 100) == (0, 0, 0)
    assert png.pixel(1650, 2150) == (255, 255, 255)
