// IFT-1R (16) template text; a test checks that the copied file contains "IFT-1R (16)".
Informacja IFT-1R (16)
